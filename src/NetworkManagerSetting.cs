/*
 * Editor-created asset storing a list of IP strings, a list of port numbers and a selected index.
 */
using System.Collections.Generic;
using UnityEngine;
//사용 방법
//Asset > Create > Create NetworkManager Setting

[CreateAssetMenu(fileName = "NetworkManagerSetting", menuName = "Create NetworkManager Setting", order = 2)]
public class NetworkManagerSetting : ScriptableObject
{
    [SerializeField] public int SelectedIndex;
    [SerializeField] public List<string> IP = new List<string>();
    [SerializeField] public List<int> Port = new List<int>();
}

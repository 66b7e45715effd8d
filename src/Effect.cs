/*
 * Fires the Animator trigger named by the string argument.
 */
using UnityEngine;

public class Effect : MonoBehaviour
{
    public Animator ani;
  
    public void buttons(string nams) {
        ani.SetTrigger(nams);
    }
}

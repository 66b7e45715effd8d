using UnityEngine;

/// <summary>
/// Has no behaviour, since Start and Update are empty.
/// </summary>
public class TestCompression : MonoBehaviour {
	
	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}
}

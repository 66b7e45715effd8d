using UnityEngine;
using System.Collections;

public class Demo : MonoBehaviour {
		public Transform[] eachTransforms;
		public float it_time = 1.5f;
		void Start() {
		StartCoroutine(StartCO());
		}
		
		IEnumerator StartCO() {  
   
			/* This rather complex bit is setting 
			the gameobjects as inactive for one frame before reactivating them.
   			*/
   			while (true){
			    // Rechecked every cycle, so emptying the array stops the loop.
			    if (eachTransforms==null||eachTransforms.Length==0) yield break;
			    foreach (Transform eachTransform in eachTransforms) eachTransform.gameObject.SetActive(false);
			    // Waiting one frame lets the disable take effect before reactivating.
			    yield return null;
			    foreach (Transform eachTransform in eachTransforms) eachTransform.gameObject.SetActive(true);
			    yield return new WaitForSeconds(it_time);
    		}
		}

}

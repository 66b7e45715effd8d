/*
 * Initializes the assigned main canvas on start, then calls Popup.SetCanvas after it.
 */
namespace TordeTec {
using UnityEngine;
using FreeNet;

public class FieldManager : MonoBehaviour
{
    //* Object
    public CanvasMain canvasMain;

    #region Unity-Callback
    void Start()
    {
        canvasMain.Init();

        TordeTec.Popup.SetCanvas();
    }
    #endregion
    }
}

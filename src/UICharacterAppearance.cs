using UnityEngine;

namespace TordeTec
{
    /// <summary>
    /// A player's appearance icon (chat bubbles). It shows the costume the player wears; the
    /// icon object is hidden when there is no costume to show.
    /// </summary>
    public class UICharacterAppearance : MonoBehaviour
    {
        public int CostumeId { get; private set; }

        /// <summary>Shows the given costume; 0 or below hides the icon.</summary>
        public void SetData(int costumeId)
        {
            CostumeId = costumeId;
            gameObject.SetActive(costumeId > 0);
        }
    }
}

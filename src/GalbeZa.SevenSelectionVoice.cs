using System.Collections;
using UnityEngine;

namespace GalbeZa
{
    /// Speaks the selection line a frame after the object is enabled, and not
    /// again for two seconds however many instances appear.
    public sealed class SevenSelectionVoice : MonoBehaviour
    {
        static float nextVoice;

        void OnEnable() => StartCoroutine(PlaySelected());

        IEnumerator PlaySelected()
        {
            yield return null;
            // The cooldown is static, so every instance shares it. It uses real time, so timescale
            // does not affect it.
            if (Time.realtimeSinceStartup < nextVoice) yield break;
            /// Extra transition instances must not exactly coincide and double-play.
            nextVoice = Time.realtimeSinceStartup + 2f;
            SevenVoice.PlaySelection(gameObject);
        }
    }
}

// Stand-in for Unity's UI (namespace UnityEngine.UI): the members of Image, Text and Button that
// the game's scripts and the start call. Nothing is drawn; the start prints the screen as text.
using System;

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        private float fill = 1;

        public Color color { get; set; } = Color.white;

        /// <summary>Clamped to 0..1, as in Unity.</summary>
        public float fillAmount { get => fill; set => fill = Math.Clamp(value, 0, 1); }
    }

    public class Text : Behaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
    }

    public class Button : Behaviour
    {
        public bool interactable { get; set; } = true;
    }
}

// Stand-in for Unity's UI and TextMesh Pro components, which are not rebuilt: only the members that src/main.cs and the player call.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Text : Behaviour { }

    public class Image : Behaviour
    {
        /// <summary>
        /// This is a Color32 here, while Unity's Image.color is a Color.
        /// </summary>
        public Color32 color;
    }

    public class RawImage : Behaviour
    {
        public Texture texture;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : Behaviour
    {
        public string text = "";
        public Color32 color;
    }
}

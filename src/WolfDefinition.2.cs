using UnityEngine;

namespace Wolfborn
{
    public class WolfDefinition
    {
        public int Variant { get; private set; }
        public string DisplayNameToken { get; private set; }
        public string PrefabName { get; private set; }
        public int StarLevel { get; private set; }
        public Color PelageColor { get; private set; }
        public float VisualScale { get; private set; }

        public WolfDefinition(int variant, string displayNameToken, string prefabName, int starLevel, Color pelageColor, float visualScale)
        {
            Variant = variant;
            DisplayNameToken = displayNameToken;
            PrefabName = prefabName;
            StarLevel = starLevel;
            PelageColor = pelageColor;
            VisualScale = visualScale;
        }
    }
}

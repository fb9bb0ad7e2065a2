// Stand-in for Jotunn's GUIManager (a modding library's GUI helper): the front canvas that custom
// GUI hangs under, the game's font and colours, the wood panel and button styles, and the input
// block that keeps the game from taking player input while a custom window is open.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static int s_inputBlocks;

        public static GUIManager Instance { get; } = new();
        public static GameObject CustomGUIFront { get; } = new("CustomGUIFront", typeof(RectTransform));

        /// <summary>True while any window holds an input block.</summary>
        public static bool IsInputBlocked => s_inputBlocks > 0;

        public Font AveriaSerifBold { get; } = new() { name = "AveriaSerifLibre-Bold" };
        public Color ValheimOrange { get; } = new(1f, 0.6f, 0.2f);
        public Color ValheimBeige { get; } = new(0.95f, 0.9f, 0.75f);
        public Color ValheimYellow { get; } = new(1f, 0.85f, 0.3f);

        private readonly Sprite _woodpanel = new() { name = "woodpanel" };
        private readonly Sprite _button = new() { name = "button" };

        public static void BlockInput(bool block) => s_inputBlocks = Math.Max(0, s_inputBlocks + (block ? 1 : -1));

        public void ApplyWoodpanelStyle(Transform transform)
        {
            if (transform.GetComponent<Image>() is { } image) image.sprite = _woodpanel;
        }

        public void ApplyButtonStyle(Button button, int fontSize = 16)
        {
            if (button.GetComponent<Image>() is { } image) image.sprite = _button;
            foreach (var text in button.GetComponentsInChildren<Text>(true))
            {
                text.font = AveriaSerifBold;
                text.fontSize = fontSize;
            }
        }
    }
}

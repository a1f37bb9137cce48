/*
 * The destination list shown instead of the map in no-map mode: one overlay canvas with a title,
 * hints and one button a destination, its label with the subtitle under it. Show rebuilds the
 * canvas each time from the entries it is given (null while the list is loading, empty when
 * there is nowhere to go); Hide destroys it. Escape or the map key closes the list through
 * MonumentTeleport.CloseList.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PortalMonuments
{
    internal static class MonumentListUI
    {
        private const float ButtonHeight = 48f;
        private const float ButtonWidth = 360f;
        private const float Spacing = 6f;

        private static GameObject _root;

        /// <summary>One destination: a button with its label and, when set, a subtitle.</summary>
        public class Entry
        {
            public string Id;
            public Vector3 Position;
            public string Label;
            public string Subtitle;
        }

        /// <summary>
        /// Replaces whatever list is shown. Null entries show the loading text; an empty list
        /// shows that there are no other monuments; otherwise each entry is a button, in the
        /// given order, that calls onClick with it.
        /// </summary>
        public static void Show(List<Entry> entries, Action<Entry> onClick)
        {
            Hide();
            _root = new GameObject("PortalMonumentsList");
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            _root.AddComponent<CloseKeys>();

            float y = Screen.height * 0.8f;
            AddText(_root.transform, "Title", "$portal_monument_list_title", 28, y);
            y -= 36f;
            AddText(_root.transform, "Hint", "$portal_monument_list_hint", 16, y);
            y -= 24f;
            AddText(_root.transform, "RenameHint", "$portal_monument_list_rename_hint", 14, y);
            y -= 40f;

            if (entries == null || entries.Count == 0)
            {
                AddText(_root.transform, "Status", entries == null ? "$portal_monument_list_loading" : "$portal_monument_list_empty", 18, y);
                return;
            }

            var buttons = new GameObject("Buttons", typeof(RectTransform));
            buttons.transform.SetParent(_root.transform, false);
            buttons.AddComponent<VerticalLayoutGroup>().spacing = Spacing;
            foreach (Entry entry in entries)
            {
                AddButton(buttons.transform, entry, onClick, y);
                y -= ButtonHeight + Spacing;
            }
        }

        /// <summary>Closes the list; does nothing when none is shown.</summary>
        public static void Hide()
        {
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }
            _root = null;
        }

        private static void AddButton(Transform parent, Entry entry, Action<Entry> onClick, float y)
        {
            var buttonObject = new GameObject("Button", typeof(RectTransform));
            buttonObject.transform.SetParent(parent, false);
            Place((RectTransform)buttonObject.transform, y, ButtonHeight);
            var background = buttonObject.AddComponent<Image>();
            background.color = new Color(0.1f, 0.15f, 0.25f, 0.85f);
            var button = buttonObject.AddComponent<Button>();
            button.targetGraphic = background;
            // The entry is captured per button, so each click passes its own destination.
            button.onClick.AddListener(() => onClick?.Invoke(entry));

            bool subtitle = !string.IsNullOrEmpty(entry.Subtitle);
            // With a subtitle the label moves up and the subtitle sits under it in a smaller size.
            AddText(buttonObject.transform, "Label", entry.Label, 18, subtitle ? 10f : 0f);
            if (subtitle)
            {
                AddText(buttonObject.transform, "Subtitle", entry.Subtitle, 13, -12f);
            }
        }

        private static Text AddText(Transform parent, string name, string text, int size, float y)
        {
            var textObject = new GameObject(name, typeof(RectTransform));
            textObject.transform.SetParent(parent, false);
            Place((RectTransform)textObject.transform, y, size + 8f);
            var label = textObject.AddComponent<Text>();
            // Keys and names alike go through localisation; a plain name comes back as it is.
            label.text = Localization.instance.Localize(text);
            label.fontSize = size;
            label.alignment = TextAnchor.MiddleCenter;
            label.raycastTarget = false;
            return label;
        }

        private static void Place(RectTransform rect, float y, float height)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(0f, y);
            rect.sizeDelta = new Vector2(ButtonWidth, height);
        }

        /// <summary>Escape or the map key closes the list, as they close the map.</summary>
        private class CloseKeys : MonoBehaviour
        {
            private void Update()
            {
                if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Map"))
                {
                    MonumentTeleport.CloseList();
                }
            }
        }
    }
}

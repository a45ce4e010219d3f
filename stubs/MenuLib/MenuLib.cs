// Stand-in for MenuLib, the game's menu library: builders registered for the main, lobby and
// escape menus run when that menu opens (MenuAPI.OpenMenu, called by the host), buttons are objects
// under the menu with a label and a click action, popup pages list their buttons and popups are printed to the game's log.
using System;
using System.Collections.Generic;
using System.Linq;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;

namespace MenuLib
{
    public static class MenuAPI
    {
        public delegate void BuilderDelegate(Transform parent);
        static readonly Dictionary<string, List<BuilderDelegate>> builders = new Dictionary<string, List<BuilderDelegate>>
        {
            ["main"] = new List<BuilderDelegate>(), ["lobby"] = new List<BuilderDelegate>(), ["escape"] = new List<BuilderDelegate>()
        };
        /// <summary>The menu or popup page now open, whose buttons can be pressed; opened pages stack on it.</summary>
        public static readonly List<GameObject> OpenPages = new List<GameObject>();

        public static void AddElementToMainMenu(BuilderDelegate builder) => builders["main"].Add(builder);
        public static void AddElementToLobbyMenu(BuilderDelegate builder) => builders["lobby"].Add(builder);
        public static void AddElementToEscapeMenu(BuilderDelegate builder) => builders["escape"].Add(builder);

        /// <summary>Opens one of the game's menus (main, lobby, escape) and runs the builders registered for it.</summary>
        public static GameObject OpenMenu(string menu)
        {
            foreach (GameObject page in OpenPages) UnityEngine.Object.Destroy(page);
            OpenPages.Clear();
            var root = new GameObject("Menu Page " + menu, typeof(RectTransform));
            OpenPages.Add(root);
            foreach (BuilderDelegate b in builders[menu]) b(root.transform);
            return root;
        }

        public static REPOButton CreateREPOButton(string buttonText, Action onClick, Transform parent, Vector2 localPosition = default)
        {
            var go = new GameObject("Menu Button - " + buttonText, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            REPOButton button = go.AddComponent<REPOButton>();
            button.labelTMP = go.AddComponent<TextMeshProUGUI>();
            button.labelTMP.text = buttonText;
            button.onClick = onClick;
            button.rectTransform.anchoredPosition = localPosition;
            return button;
        }

        public static REPOPopupPage CreateREPOPopupPage(string headerText, REPOPopupPage.PresetSide presetSide, bool shouldCachePage = false, bool pageDimmerVisibility = false, float spacing = 5f)
        {
            var go = new GameObject("Popup Page - " + headerText, typeof(RectTransform));
            REPOPopupPage page = go.AddComponent<REPOPopupPage>();
            page.headerText = headerText;
            return page;
        }

        /// <summary>Shows a popup: its header and text go to the game's log. Its buttons are the user's to press, so neither action runs here.</summary>
        public static void OpenPopup(string header, Color headerColor, string content, Action onLeftClicked, Action onRightClicked = null)
        {
            Debug.Log($"[popup] {header}\n{content}");
        }

        /// <summary>The buttons of the open menu and pages, topmost page first.</summary>
        public static List<REPOButton> VisibleButtons() =>
            Enumerable.Reverse(OpenPages).Where(p => p != null).SelectMany(p => p.GetComponentsInChildren<REPOButton>()).ToList();
    }
}

namespace MenuLib.MonoBehaviors
{
    public class REPOButton : MonoBehaviour
    {
        public TextMeshProUGUI labelTMP;
        public Action onClick;
        public Vector2? overrideButtonSize;
        public RectTransform rectTransform => (RectTransform)transform;
        public void Press() => onClick?.Invoke();
    }

    public class REPOPopupPage : MonoBehaviour
    {
        public enum PresetSide { Left, Right }
        public string headerText;
        Transform scrollView;

        public void AddElement(MenuAPI.BuilderDelegate builder) => builder(transform);

        public void AddElementToScrollView(Func<Transform, RectTransform> builder, float topPadding = 0f, float bottomPadding = 0f)
        {
            if (scrollView == null)
            {
                scrollView = new GameObject("Scroll View", typeof(RectTransform)).transform;
                scrollView.SetParent(transform, false);
            }
            builder(scrollView);
        }

        public void OpenPage(bool openOnTop)
        {
            if (!openOnTop) { foreach (GameObject p in MenuAPI.OpenPages) if (p != null && p.GetComponent<REPOPopupPage>() != null) Destroy(p); MenuAPI.OpenPages.RemoveAll(p => p == null || p.GetComponent<REPOPopupPage>() != null); }
            MenuAPI.OpenPages.Add(gameObject);
        }

        public void ClosePage(bool closePagesAddedOnTop)
        {
            int i = MenuAPI.OpenPages.IndexOf(gameObject);
            if (i < 0) return;
            int count = closePagesAddedOnTop ? MenuAPI.OpenPages.Count - i : 1;
            foreach (GameObject p in MenuAPI.OpenPages.GetRange(i, count)) Destroy(p);
            MenuAPI.OpenPages.RemoveRange(i, count);
        }
    }
}

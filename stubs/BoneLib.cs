// Stand-in for BoneLib: the player's rig and controllers, BoneMenu pages whose elements keep their name,
// colour, value, bounds, callback and sub-page so that the host can find, press and set them, and
// notifications that are told to the host.
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppSLZ.Marrow;
using StandIn;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; internal set; }
        public static Transform Head { get; internal set; }
        public static BaseController LeftController { get; internal set; }
        public static BaseController RightController { get; internal set; }
    }
}

namespace BoneLib.BoneMenu
{
    public class Element
    {
        public string Name { get; }
        public Color Color { get; }
        public object Value { get; private set; }
        public float Increment { get; internal set; }
        public float Min { get; internal set; } = float.MinValue;
        public float Max { get; internal set; } = float.MaxValue;
        public Page SubPage { get; internal set; }
        internal Action OnPress;
        internal Action<object> OnSet;

        internal Element(string name, Color color, object value = null) { Name = name; Color = color; Value = value; }

        /// <summary>Opens the element's sub-page, or runs its function.</summary>
        public void Press()
        {
            if (SubPage != null) Menu.OpenPage(SubPage); else OnPress?.Invoke();
        }

        /// <summary>Sets a bool, int, float, enum or string element from text, within its bounds, and calls back.</summary>
        public void Set(string text)
        {
            object v = Value switch
            {
                bool _ => bool.Parse(text),
                int _ => (int)Mathf.Clamp(int.Parse(text, CultureInfo.InvariantCulture), Min, Max),
                float _ => Mathf.Clamp(float.Parse(text, CultureInfo.InvariantCulture), Min, Max),
                Enum e => Enum.Parse(e.GetType(), text, true),
                _ => text,
            };
            Value = v;
            OnSet?.Invoke(v);
        }
    }

    public class Page
    {
        public static Page Root { get; internal set; } = new Page("Root", Color.white);
        public string Name { get; }
        public Color Color { get; }
        public List<Element> Elements { get; } = new List<Element>();

        internal Page(string name, Color color) { Name = name; Color = color; }

        private Element Add(Element e) { Elements.Add(e); return e; }

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color);
            if (createLink) Add(new Element(name, color) { SubPage = page });
            return page;
        }

        public Element CreateFunction(string name, Color color, Action callback) => Add(new Element(name, color) { OnPress = callback });
        public Element CreateBool(string name, Color color, bool startValue, Action<bool> callback) => Add(new Element(name, color, startValue) { OnSet = v => callback((bool)v) });
        public Element CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback) =>
            Add(new Element(name, color, startValue) { Increment = increment, Min = minValue, Max = maxValue, OnSet = v => callback((float)v) });
        public Element CreateInt(string name, Color color, int startValue, int increment, int minValue, int maxValue, Action<int> callback) =>
            Add(new Element(name, color, startValue) { Increment = increment, Min = minValue, Max = maxValue, OnSet = v => callback((int)v) });
        public Element CreateEnum(string name, Color color, Enum value, Action<Enum> callback) => Add(new Element(name, color, value) { OnSet = v => callback((Enum)v) });
        public Element CreateString(string name, Color color, string value, Action<string> callback) => Add(new Element(name, color, value) { OnSet = v => callback((string)v) });
        public void RemoveAll() => Elements.Clear();
    }

    public static class Menu
    {
        public static Page CurrentPage { get; internal set; }
        /// <summary>
        /// Opening a page here only records it as the current page and logs its name, whereas
        /// BoneLib shows that page in the in-game menu.
        /// </summary>
        public static void OpenPage(Page page) { CurrentPage = page; Host.Log("page: " + page.Name); }
    }
}

namespace BoneLib.Notifications
{
    public class NotificationText
    {
        public string Text { get; }
        public NotificationText(string text) { Text = text; }
    }

    public class Notification
    {
        public NotificationText Title { get; set; }
        public NotificationText Message { get; set; }
        public bool ShowTitleOnPopup { get; set; }
        public float PopupLength { get; set; } = 2f;
    }

    public static class Notifier
    {
        /// <summary>
        /// This stub only logs the title and message on one line, with line breaks turned into
        /// spaces, and ignores PopupLength and ShowTitleOnPopup, whereas BoneLib shows the
        /// notification as a popup in the game.
        /// </summary>
        public static void Send(Notification n) => Host.Log($"toast: {n.Title?.Text} | {n.Message?.Text?.Replace("\n", " ")}");
    }
}

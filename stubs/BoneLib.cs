/*
 * Plain stand-in for the BoneLib game library: the player, set by the host; notifications and
 * dialogs printed to standard output; a menu whose pages and buttons the host can list and press.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static Transform Head { get; set; }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType
    {
        Information
    }

    public class Notification
    {
        public string Title;
        public string Message;
        public NotificationType Type;
        public bool ShowTitleOnPopup;
        public float PopupLength;
    }

    public static class Notifier
    {
        public static void Send(Notification notification) => Console.WriteLine("[" + notification.Title + "] " + notification.Message);
    }
}

namespace BoneLib.BoneMenu
{
    public class Page
    {
        /// <summary>Null until the host's menu is up.</summary>
        public static Page Root { get; set; }

        public readonly string Name;
        public readonly Color Color;
        public readonly List<Page> Pages = new List<Page>();
        public readonly Dictionary<string, Action> Functions = new Dictionary<string, Action>();

        public Page(string name, Color color)
        {
            Name = name;
            Color = color;
        }

        public Page CreatePage(string name, Color color)
        {
            Page page = new Page(name, color);
            Pages.Add(page);
            return page;
        }

        public void CreateFunction(string name, Color color, Action action) => Functions[name] = action;
    }

    public static class Menu
    {
        public static void DisplayDialog(string title, string message) => Console.WriteLine("[Dialog: " + title + "] " + message);
    }
}

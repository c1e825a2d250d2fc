/*
 * The shared state and small services of the kit. MenuKit holds what the host mod sets in Awake:
 * the log, the mod's name, its verbose switch, its recipe-flag test and the loaded bundle; Active
 * starts true and the host turns it off when it stands down or finds no bundle. MenuText turns a
 * key into its "$vmenu_" token and hands English texts to the game's localisation through
 * Jotunn, keyed without the "$". MenuUi reads a sprite from the bundle.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace TorneLia
{
    internal static class MenuKit
    {
        /// <summary>False after a stand-down or a missing bundle; every patch checks it first.</summary>
        public static bool Active = true;
        public static ManualLogSource Log;
        public static string ModName = "";
        public static Func<bool> Verbose = () => false;
        /// <summary>Whether a recipe row's flags let it register.</summary>
        public static Func<string, bool> FlagOk = string.IsNullOrEmpty;
        public static AssetBundle Bundle;
    }

    internal static class MenuText
    {
        /// <summary>"butcherblock" gives "$vmenu_butcherblock".</summary>
        public static string Tok(string key) => "$vmenu_" + key;

        /// <summary>English texts by token key without its "$", such as "vmenu_butcherblock".</summary>
        public static void Register(Dictionary<string, string> texts) =>
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", texts);
    }

    internal static class MenuUi
    {
        /// <summary>The bundle's sprite of that name, or null.</summary>
        public static Sprite Sprite(string name) => MenuKit.Bundle ? MenuKit.Bundle.LoadAsset<Sprite>(name) : null;
    }
}

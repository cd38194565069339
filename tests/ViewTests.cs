/*
 * Checks the Bridge.uxml layout without the running player: that ApplyTexts fills every named text
 * in English and Japanese, that the player process applies its language argument, and that the
 * Index controller views turn pointer input into button and trackpad events. LoadRoot builds a
 * fresh UIDocument from the asset for each test. Select switches the shared localisation locale,
 * and Texts gathers the filled strings while rejecting empty ones and raw keys. Tests that change
 * the locale select English again in finally, because every test shares the selected locale.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.UIElements;
using Xunit;

public class ViewTests
{
    // Every text ApplyTexts fills, by element name (Labels and Buttons).
    static readonly string[] Labels =
    {
        "bridgeAlignState", "steamvrMouseText", "bridgeStatus", "bridgeMouseBanner", "bridgeMouseRelease",
        "bridgeStateLookTitle", "bridgeStateLookShortcut", "bridgeStateQuickTitle", "bridgeStateActionTitle",
        "bridgePreviewStatus", "bridgeDriverModeCaption", "bridgeDriverModeText", "bridgeDriverPointsCaption",
        "bridgeDriverPointsUnit", "bridgeDriverPartBaseLabel", "bridgeDriverPartHipLabel", "bridgeDriverPartFeetLabel",
        "bridgeDriverPartChestLabel", "bridgeDriverPartElbowsLabel", "bridgeDriverPartKneesLabel", "bridgeDriverPortCaption",
    };
    static readonly string[] Buttons = { "bridgeDriverBtn", "bridgePreviewBtn", "bridgeDriverRegister", "bridgeDriverRemove" };
    /// <summary>
    /// These buttons hold their text in a child label with the steamvr-lock-text class, not on the
    /// button itself.
    /// </summary>
    static readonly string[] LockButtons = { "steamvrConfirmBtn", "bridgeAlignBtn", "bridgeFlyingBtn" };

    static VisualElement LoadRoot()
    {
        var doc = new GameObject("ViewTests").AddComponent<UIDocument>();
        doc.visualTreeAsset = UxmlLoader.Load(Path.Combine(Application.dataPath, "UI", "Bridge.uxml"));
        // Returns the element named root, which ApplyTexts receives and tags with lang-ja for
        // Japanese.
        return doc.rootVisualElement.Q<VisualElement>("root");
    }

    static void Select(string code)
    {
        // Selects the locale whose code matches; an unknown code leaves the current selection
        // unchanged.
        foreach (var locale in LocalizationSettings.AvailableLocales.Locales)
            if (locale.Identifier.Code == code) LocalizationSettings.SelectedLocale = locale;
    }

    static Dictionary<string, string> Texts(VisualElement root)
    {
        var texts = new Dictionary<string, string>();
        foreach (var name in Labels) texts[name] = root.Q<Label>(name).text;
        foreach (var name in Buttons) texts[name] = root.Q<Button>(name).text;
        foreach (var name in LockButtons) texts[name] = root.Q<Button>(name).Q<Label>(null, "steamvr-lock-text").text;
        foreach (var pair in texts)
        {
            // A key shown as text means the table lacks it for this language.
            Assert.False(string.IsNullOrEmpty(pair.Value), pair.Key);
            Assert.False(pair.Value.StartsWith("Bridge.") || pair.Value.StartsWith("Main."), pair.Key + ": " + pair.Value);
        }
        return texts;
    }

    [Fact]
    public void ApplyTextsFillsTheLayoutInEnglishAndJapanese()
    {
        var root = LoadRoot();
        try
        {
            Select("en");
            BridgeScreen.ApplyTexts(root);
            var en = Texts(root);
            Assert.Equal("Waiting for data", en["bridgeStatus"]);
            // The English confirm text must contain the number 10.
            Assert.Contains("10", en["steamvrConfirmBtn"]);
            Assert.False(root.ClassListContains("lang-ja"));

            Select("ja");
            BridgeScreen.ApplyTexts(root);
            var ja = Texts(root);
            Assert.True(root.ClassListContains("lang-ja"));
            // Every text must change with the language, so any string left in English fails here.
            foreach (var pair in ja) Assert.NotEqual(en[pair.Key], pair.Value);
            Assert.Contains("10", ja["bridgeAlignBtn"]);
        }
        finally
        {
            // Restores English so that later tests do not inherit Japanese.
            Select("en");
        }
    }

    [Fact]
    public void ThePlayerTakesTheLastRecognisedLanguageArgument()
    {
        using var home = new TempSteamVR();
        home.Paths(null);
        // Runs Player.dll as its own process so its command-line handling is tested as given; ja
        // is the last of the two language arguments.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
        start.ArgumentList.Add("-language=zh-CN");
        start.ArgumentList.Add("-language=ja");
        using var player = Process.Start(start);
        // The commands arrive over standard input. Closing it before reading lets the process
        // reach quit and end its output stream.
        player.StandardInput.Write("dump\nquit\n");
        player.StandardInput.Close();
        string dump = player.StandardOutput.ReadToEnd();
        player.WaitForExit();

        var root = LoadRoot();
        try
        {
            Select("ja");
            BridgeScreen.ApplyTexts(root);
            // The dumped tree must show the root carrying lang-ja, and each Japanese text as a
            // quoted string.
            Assert.Contains("#root .root .lang-ja\n", dump);
            foreach (var text in Texts(root).Values) Assert.Contains("\"" + text + "\"", dump);
        }
        finally
        {
            Select("en");
        }
    }

    static IndexControllerView Controller(VisualElement root, bool right, List<(uint, bool)> buttons, List<Vector2> pad)
    {
        var view = root.Q<IndexControllerView>(right ? "steamvrControllerRight" : "steamvrControllerLeft");
        // Confirms that the named view is the requested hand before the handlers are attached.
        Assert.Equal(right, view.UserRight);
        view.ButtonChanged += (bit, down) => buttons.Add((bit, down));
        view.TrackpadMoved += p => pad.Add(p);
        return view;
    }

    // Grid units to the view's local px; the right hand is drawn mirrored.
    static Vector2 Local(float x, float y, bool right) =>
        new Vector2((right ? 497.6f - x : x) * IndexControllerView.Scale, y * IndexControllerView.Scale);

    /// <summary>
    /// The first two values of a shape are its centre in grid units.
    /// </summary>
    static Vector2 Centre(float[] shape) => new Vector2(shape[0], shape[1]);

    [Fact]
    public void StickDragIsClampedAndRecentresOnRelease()
    {
        var buttons = new List<(uint, bool)>();
        var pad = new List<Vector2>();
        var view = Controller(LoadRoot(), true, buttons, pad);
        var cap = Centre(IndexControllerShapes.StickCap);
        // Pressing the cap's centre raises the stick bit, 64, at once.
        PanelInput.PointerDown(view, Local(cap.x, cap.y, true));
        Assert.Equal(new[] { (64u, true) }, buttons);
        // Far to the grid's right: on the mirrored hand that is the stick's left, past the rim.
        PanelInput.PointerMove(view, Local(cap.x + 200f, cap.y, true));
        var moved = pad[pad.Count - 1];
        // The 200-unit drag is clamped to length 1 and lies almost wholly on negative x.
        Assert.Equal(1f, moved.magnitude, 3);
        Assert.True(moved.x < -0.99f);
        PanelInput.PointerUp(view, Local(cap.x + 200f, cap.y, true));
        // Release puts the pad back to zero and lifts bit 64.
        Assert.Equal(Vector2.zero, pad[pad.Count - 1]);
        Assert.Equal((64u, false), buttons[buttons.Count - 1]);
    }

    [Fact]
    public void PressAndReleaseHitTheSamePartOnBothHands()
    {
        // Grid points, each paired with the bit it must press. Local mirrors them so they land on
        // the same part of the right hand.
        var points = new (Vector2, uint)[]
        {
            (new Vector2(249f, 80f), 2u),
            (Centre(IndexControllerShapes.StickCap), 64u),
            (Centre(IndexControllerShapes.ButtonA), 128u),
            (Centre(IndexControllerShapes.ButtonB), 8u),
            (Centre(IndexControllerShapes.SystemButton), 4u),
            (new Vector2(249f, 600f), 256u),
            // The face button's edge lies over the pad and wins.
            (Centre(IndexControllerShapes.ButtonB) + new Vector2(IndexControllerShapes.ButtonB[2] * 0.9f, 0f), 8u),
            (new Vector2(249f, 1000f), 16u),
        };
        var root = LoadRoot();
        // Both hands share one root, and each view is found by its own name.
        foreach (bool right in new[] { false, true })
        {
            var buttons = new List<(uint, bool)>();
            var view = Controller(root, right, buttons, new List<Vector2>());
            foreach (var (g, bit) in points)
            {
                // Cleared for each point so every press is checked on its own: exactly one down
                // and one up of the same bit.
                buttons.Clear();
                PanelInput.PointerDown(view, Local(g.x, g.y, right));
                PanelInput.PointerUp(view, Local(g.x, g.y, right));
                Assert.Equal(new[] { (bit, true), (bit, false) }, buttons);
            }
        }
    }
}

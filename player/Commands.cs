/*
 * Turns one typed line into simulated input on Engine (mouse position, left button, held keys,
 * typed text, screen size) and then advances frames so the game sees each change. The mouse
 * helpers build on each other: Press finds a UI element's world centre and calls Click, and Click
 * calls MoveTo before pressing and releasing. Dump walks the active hierarchy recursively into
 * text that is printed to the console. A missing argument, a bad number or an unknown key name
 * throws instead of being reported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// The player's typed commands (see README): frames, key, mouse, click, drag (with keys held), type, press,
/// dump, screen, quit.
/// Each runs at least one frame. Run returns false after quit.
/// </summary>
public static class Commands
{
    public static bool Run(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An empty or all-space line runs no frame and keeps the loop going.
        if (words.Length == 0) return true;
        // Everything after the command word with its inner spacing kept, so "type a  b" types "a
        // b", where words would have lost the double space.
        string rest = line.Trim().Substring(words[0].Length).Trim();
        switch (words[0])
        {
            case "frames":
                // "frames" alone runs one frame, and "frames 10" runs ten.
                Engine.Frames(words.Length > 1 ? int.Parse(words[1]) : 1);
                break;
            case "key":
                Engine.HoldKeys(Keys(words.Skip(1)));
                Engine.Frame();
                Engine.Frame();
                break;
            case "mouse":
                MoveTo(F(words[1]), F(words[2]));
                break;
            case "click":
                Click(F(words[1]), F(words[2]));
                break;
            case "drag":
                Drag(F(words[1]), F(words[2]), F(words[3]), F(words[4]), Keys(words.Skip(5)));
                break;
            case "type":
                Engine.TypeText(rest);
                Engine.Frame();
                break;
            case "press":
                Press(rest);
                break;
            case "dump":
                Console.Write(Dump(rest));
                Engine.Frame();
                break;
            case "screen":
                Engine.SetScreenSize(int.Parse(words[1]), int.Parse(words[2]));
                Engine.Frame();
                break;
            case "quit":
                Engine.Quit();
                return false;
            default:
                Console.WriteLine("Unknown command: " + words[0]);
                break;
        }
        return true;
    }

    /// <summary>
    /// Invariant culture, so "12.5" parses as 12.5 whatever the machine's locale.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Names match KeyCode case-insensitively, so "leftshift" gives KeyCode.LeftShift; an unknown
    /// name throws.
    /// </summary>
    static KeyCode[] Keys(IEnumerable<string> names) =>
        names.Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();

    public static void MoveTo(float x, float y)
    {
        Engine.MousePosition = new Vector3(x, y, 0f);
        Engine.Frame();
    }

    public static void Click(float x, float y)
    {
        // MoveTo runs its own frame first, so the pointer is already over the target when the
        // press frame comes, and the release follows one frame later.
        MoveTo(x, y);
        Engine.SetMouseButton(0, true);
        Engine.Frame();
        Engine.SetMouseButton(0, false);
        Engine.Frame();
    }

    /// <summary>A left drag in five steps, holding keys (if any) on every frame of it.</summary>
    public static void Drag(float x1, float y1, float x2, float y2, params KeyCode[] keys)
    {
        // Keys are reapplied before every frame, so they stay held throughout the drag.
        void Frame() { Engine.HoldKeys(keys); Engine.Frame(); }
        Engine.MousePosition = new Vector3(x1, y1, 0f);
        Frame();
        Engine.SetMouseButton(0, true);
        Frame();
        const int steps = 5;
        for (int i = 1; i <= steps; i++)
        {
            // From (0,0) to (100,50) the steps are (20,10), (40,20) … (100,50), and the last step
            // lands exactly on the end point; the drag takes eight frames in all.
            Engine.MousePosition = new Vector3(x1 + (x2 - x1) * i / steps, y1 + (y2 - y1) * i / steps, 0f);
            Frame();
        }
        Engine.SetMouseButton(0, false);
        Frame();
    }

    /// <summary>Clicks the middle of the active UI element of that name.</summary>
    public static void Press(string name)
    {
        // GameObject.Find only returns active objects.
        GameObject target = GameObject.Find(name);
        RectTransform rect = target != null ? target.GetComponent<RectTransform>() : null;
        // A missing object, or one without a RectTransform, is reported and still costs one frame.
        if (rect == null)
        {
            Console.WriteLine("No active UI element named '" + name + "'");
            Engine.Frame();
            return;
        }
        Vector3[] corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        // GetWorldCorners gives bottom-left at index 0 and top-right at index 2, and their
        // midpoint is the centre.
        Vector3 centre = (corners[0] + corners[2]) * 0.5f;
        Click(centre.x, centre.y);
    }

    /// <summary>The active hierarchy under the named object (every root when no name, then the system
    /// cursor's visibility): names, positions, sizes, non-interactable controls and texts.</summary>
    public static string Dump(string name)
    {
        var text = new StringBuilder();
        if (string.IsNullOrEmpty(name))
        {
            // Inactive roots are skipped, and with them their whole subtrees.
            foreach (GameObject root in Engine.Roots())
            {
                if (root.activeSelf) Dump(root.transform, 0, text);
            }
            text.AppendLine("Cursor visible=" + (Cursor.visible ? "true" : "false"));
        }
        else
        {
            GameObject target = GameObject.Find(name);
            if (target == null) text.AppendLine("No active object named '" + name + "'");
            else Dump(target.transform, 0, text);
        }
        return text.ToString();
    }

    static void Dump(Transform t, int depth, StringBuilder text)
    {
        text.Append(new string(' ', depth * 2)).Append(t.name);
        Vector3 p = t.position;
        // With "0.##", 3.14159 prints as 3.14 and 2.0 prints as 2.
        text.Append(string.Format(CultureInfo.InvariantCulture, " pos=({0:0.##}, {1:0.##})", p.x, p.y));
        if (t is RectTransform rt)
            text.Append(string.Format(CultureInfo.InvariantCulture, " size=({0:0.##}, {1:0.##})", rt.rect.width, rt.rect.height));
        // eulerAngles.z runs from 0 to 360, so a rotation of -10 degrees prints as rot=350.
        if (Mathf.Abs(t.eulerAngles.z) > 0.01f)
            text.Append(string.Format(CultureInfo.InvariantCulture, " rot={0:0.##}", t.eulerAngles.z));
        Selectable selectable = t.GetComponent<Selectable>();
        if (selectable != null && !selectable.interactable) text.Append(" interactable=false");
        string shown = TextOf(t.gameObject);
        // Newlines are escaped so each object stays on one output line.
        if (shown != null) text.Append(" text=\"").Append(shown.Replace("\n", "\\n")).Append('"');
        text.AppendLine();
        foreach (Transform child in t)
        {
            if (child.gameObject.activeSelf) Dump(child, depth + 1, text);
        }
    }

    /// <summary>
    /// The input field's text wins over TMP_Text, which wins over legacy Text; null means the line
    /// gets no text= part.
    /// </summary>
    static string TextOf(GameObject go)
    {
        var input = go.GetComponent<TMP_InputField>();
        if (input != null) return input.text;
        var tmp = go.GetComponent<TMP_Text>();
        if (tmp != null) return tmp.text;
        var legacy = go.GetComponent<Text>();
        return legacy != null ? legacy.text : null;
    }
}

// The example's console: the commands a user types to drive the game (type, click, key, touch,
// wait, dump, quit), run on the frame loop's thread between frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Turns typed command lines into simulated input and text reports for the example game. execute
/// splits a line into a command and its arguments, resolves object paths with find, and sends typed
/// text, clicks, key presses and touches through the engine's EventSystem and Input, or returns a
/// dump of the active hierarchy. Keys stay pressed across frames: execute queues each one with its
/// release time in heldKeys, and releaseKeys, called once a frame, lets them go when due. Bad
/// arguments surface as exceptions for the caller to report, except an unknown command, which comes
/// back as text.
/// </summary>
public static class GameConsole
{
    /// <summary>
    /// Each entry pairs a release time on the realtimeSinceStartup clock with the key to release;
    /// it is a list, so the same key pressed twice gets two entries, each released on its own time.
    /// </summary>
    private static readonly List<KeyValuePair<float, KeyCode>> heldKeys = new List<KeyValuePair<float, KeyCode>>();

    /// <summary>Runs one command line; returns what it prints (dump), or null.</summary>
    public static string execute(string line)
    {
        // At most three words, so the third keeps the rest of the line with its inner spaces:
        // "type Canvas/MainMenu/MainContainer/UsernameField hello world" types "hello world".
        string[] words = line.Trim().Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
        // A blank or all-space line gives no words and does nothing.
        if (words.Length == 0) { return null; }
        switch (words[0])
        {
            case "type":
                // Without a text argument an empty string is typed; without a path, words[1]
                // throws IndexOutOfRangeException, as in the other commands.
                find(words[1]).GetComponent<TMP_InputField>().type(words.Length > 2 ? words[2] : "");
                return null;
            case "click":
                EventSystem.click(find(words[1]));
                return null;
            case "key":
                // The optional hold time sits in words[2]; rejoining and splitting again separates
                // the key from its seconds: "key Space 0.5" gives ["Space", "0.5"], and "key
                // Space" gives ["Space"].
                string[] keyWords = words.Length > 2 ? (words[1] + " " + words[2]).Split(' ') : new string[] { words[1] };
                // The parse is case-insensitive, so "space" names KeyCode.Space; a name that is
                // not a KeyCode throws ArgumentException.
                KeyCode key = (KeyCode) Enum.Parse(typeof(KeyCode), keyWords[0], true);
                Input.pressKey(key);
                // Pressed at time 10 with "0.5", the key is released by the first releaseKeys call
                // at or after 10.5; with no hold time it is due at once.
                heldKeys.Add(new KeyValuePair<float, KeyCode>(Time.realtimeSinceStartup + (keyWords.Length > 1 ? number(keyWords[1]) : 0), key));
                return null;
            case "touch":
                // Needs a phase and two coordinates: "touch down 120 340" gives ["down", "120",
                // "340"]; with fewer words, an index throws.
                string[] touchWords = (words[1] + " " + words[2]).Split(' ');
                // Only "down" and "up" are named; any other word, such as "move", makes a Moved
                // touch.
                TouchPhase phase = touchWords[0] == "down" ? TouchPhase.Began : touchWords[0] == "up" ? TouchPhase.Ended : TouchPhase.Moved;
                EventSystem.pointedObject = null;
                Input.touch(phase, new Vector2(number(touchWords[1]), number(touchWords[2])));
                return null;
            case "dump":
                // With no path the whole scene is dumped, root by root.
                return dump(words.Length > 1 ? find(words[1]).transform : null);
            case "quit":
                Application.Quit();
                return null;
            default:
                // An unknown command is returned as output rather than thrown, so it is printed
                // like a dump.
                return "unknown command: " + words[0];
        }
    }

    /// <summary>Releases the keys whose hold time is over; called once a frame.</summary>
    public static void releaseKeys()
    {
        // Walks a copy, because entries are removed from heldKeys inside the loop.
        foreach (KeyValuePair<float, KeyCode> held in heldKeys.ToArray())
        {
            if (held.Key <= Time.realtimeSinceStartup)
            {
                Input.releaseKey(held.Value);
                // Remove takes the first equal pair; two entries with the same time and key are
                // equal, so either one goes.
                heldKeys.Remove(held);
            }
        }
    }

    /// <summary>
    /// Invariant culture, so "0.5" reads as one half under any system locale.
    /// </summary>
    private static float number(string value) { return float.Parse(value, CultureInfo.InvariantCulture); }

    /// <summary>An object by its path from a root, or else the first one with that name, active ones first.</summary>
    public static GameObject find(string path)
    {
        // A match by full path returns at once, but a name match is only remembered, so an exact
        // path under a later root still wins over a name found under an earlier one.
        GameObject found = null;
        foreach (GameObject root in Scene.roots.ToArray())
        {
            // Splits off only the root name: "Canvas/HUD/Timer" gives "Canvas" and "HUD/Timer".
            string[] parts = path.Split(new char[] { '/' }, 2);
            if (root.name == parts[0] && parts.Length > 1)
            {
                Transform child = root.transform;
                // Walks one level per part through direct children, without checking whether they
                // are active; once a part is missing, the walk stays null.
                foreach (string part in parts[1].Split('/')) { child = child == null ? null : findChild(child, part); }
                if (child != null) { return child.gameObject; }
            }
            // The ?? keeps the first active object found by name; later roots are searched only
            // while nothing has been found.
            found = found ?? search(root.transform, path, true);
        }
        // Inactive objects are searched only when no active one matches, again in root order.
        foreach (GameObject root in Scene.roots.ToArray()) { found = found ?? search(root.transform, path, false); }
        if (found == null) { throw new ArgumentException("no object " + path); }
        return found;
    }

    /// <summary>
    /// Looks only at direct children, in sibling order; the first child with that name wins.
    /// </summary>
    private static Transform findChild(Transform parent, string name)
    {
        foreach (Transform child in parent) { if (child.name == name) { return child; } }
        return null;
    }

    /// <summary>
    /// Depth-first, each parent before its children, with children in sibling order.
    /// </summary>
    private static GameObject search(Transform transform, string name, bool activeOnly)
    {
        // An object that is inactive in the hierarchy has no active descendants either, so its
        // whole subtree is skipped.
        if (activeOnly && !transform.gameObject.activeInHierarchy) { return null; }
        if (transform.name == name) { return transform.gameObject; }
        foreach (Transform child in transform)
        {
            GameObject found = search(child, name, activeOnly);
            if (found != null) { return found; }
        }
        return null;
    }

    /// <summary>
    /// The active objects with their texts, one a line: outside the Canvas with the world position
    /// and yaw, under it with the anchored position where that isn't (0, 0); an Image that isn't
    /// opaque white with its colour.
    /// </summary>
    public static string dump(Transform start)
    {
        StringBuilder builder = new StringBuilder();
        // A start gets its full path from the root, so every printed line begins with a path that
        // find accepts.
        if (start != null) { dump(start, path(start), builder); }
        else { foreach (GameObject root in Scene.roots.ToArray()) { dump(root.transform, root.name, builder); } }
        return builder.ToString();
    }

    private static void dump(Transform transform, string path, StringBuilder builder)
    {
        // Inactive objects are left out together with their subtrees.
        if (!transform.gameObject.activeInHierarchy) { return; }
        builder.Append(path);
        TMP_Text[] texts = transform.gameObject.GetComponents<TMP_Text>();
        // Only the first text component is shown, after a colon; an input field's text follows in
        // brackets, and an image's sprite name in angle brackets.
        if (texts.Length > 0) { builder.Append(": ").Append(texts[0].text); }
        TMP_InputField[] fields = transform.gameObject.GetComponents<TMP_InputField>();
        if (fields.Length > 0) { builder.Append(": [").Append(fields[0].text).Append("]"); }
        UnityEngine.UI.Image[] images = transform.gameObject.GetComponents<UnityEngine.UI.Image>();
        if (images.Length > 0 && images[0].sprite != null) { builder.Append(" <").Append(images[0].sprite.name).Append(">"); }
        // The first path segment is the root's name, so everything under the Canvas root, the root
        // included, takes the else branch.
        if (path.Split('/')[0] != "Canvas")
        {
            Vector3 position = transform.position;
            // World position to one decimal and yaw in whole degrees, as in "World/Board at (0.0,
            // 0.0, 0.0) yaw 0".
            builder.Append(" at ").Append(numbers(position.x, position.y, position.z)).Append(" yaw ").Append(transform.eulerAngles.y.ToString("F0", CultureInfo.InvariantCulture));
        }
        else if (((RectTransform) transform).anchoredPosition != Vector2.zero)
        {
            // Under the Canvas every transform must be a RectTransform, or the cast throws
            // InvalidCastException.
            Vector2 anchored = ((RectTransform) transform).anchoredPosition;
            builder.Append(" at ").Append(numbers(anchored.x, anchored.y));
        }
        if (images.Length > 0 && images[0].color != Color.white)
        {
            // Color32 holds 0 to 255 per channel, printed as RRGGBBAA hex: opaque red gives
            // #FF0000FF.
            Color32 color = images[0].color;
            builder.Append(" #").Append(color.r.ToString("X2")).Append(color.g.ToString("X2")).Append(color.b.ToString("X2")).Append(color.a.ToString("X2"));
        }
        builder.Append('\n');
        // Children follow their parent's line in sibling order, each path extended by "/" and the
        // child's name.
        foreach (Transform child in transform) { dump(child, path + "/" + child.name, builder); }
    }

    /// <summary>Numbers as the screen shows them: "(x, y[, z])", one decimal.</summary>
    private static string numbers(params float[] values)
    {
        // Invariant culture keeps the decimal point a dot: (2, -3.5) gives "(2.0, -3.5)".
        return "(" + string.Join(", ", Array.ConvertAll(values, value => value.ToString("F1", CultureInfo.InvariantCulture))) + ")";
    }

    private static string path(Transform transform)
    {
        // Recurses up to the root and joins the names with '/', the form that find takes.
        return transform.parent == null ? transform.name : path(transform.parent) + "/" + transform.name;
    }
}

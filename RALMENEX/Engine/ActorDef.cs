/*
 * Holds one actor's definition: Where combines Source and Line into a location string for
 * messages, and the property, sound and state tables match keys ignoring case.
 */
using System;
using System.Collections.Generic;

namespace RALMENEX.Engine {
/// <summary>One actor definition as read from a definition source:
/// its properties, sprite, sounds and states.</summary>
public sealed class ActorDef {
    public string Name;
    public string Source;
    public int Line;
    public bool SpriteSet;

    /// <summary>Source and line, for messages.</summary>
    public string Where {
        get { return Source + ":" + Line; }
    }

    /// <summary>
    /// Keys differing only in letter case name the same property, so setting one replaces the
    /// other.
    /// </summary>
    public readonly Dictionary<string, int> Props
        = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    public string Sprite = "";
    public readonly Dictionary<string, string> Sounds
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, string> States
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
}

/*
 * Declares the app's modes and the node kinds. NodeType names are what the .nodegram format stores
 * and parses back, so renaming a member stops saved nodes of that type from loading.
 */
using System;
using UnityEngine;

namespace Nodegram {
    public enum AppMode { Editor, Layout, Play, CreateNode }
    public enum NodeType
    {
        Const = 0, Plus = 1, Minus = 2, Mult = 3, Dev = 4, Text = 5, Stick = 6, Root = 7, Rect = 8, Circle = 9, Button = 10, Trigger = 11, Counter = 12, Compare = 13, Not = 14, Arctan = 15, AngleToPos = 16, Random = 17, Int = 18, Contact = 19, Rotate = 20, Bg = 21, Setting = 22, Shot = 23, GetPos = 24, GetRot = 25, Sound = 26, Var = 27, Array = 28, Keyboard = 29, Character = 30, Texture = 31, OnBreak = 32, Screen = 33, Velocity = 34, Touch = 35
    }
}

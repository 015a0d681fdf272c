using System;
using System.Collections.Concurrent;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ForgeCore;
using GameData;
using HarmonyLib;
using LevelGeneration;
using SNetwork;
using UnityEngine;

namespace ForgeReplay;

/// <summary>One non-default world event line, folded into the per-floor bank.</summary>
internal readonly record struct WorldEventLine(int Type, bool Accepted, int Trigger, int Layer, int Dimension, int Zone,
    float DelayS, float DurationS, bool Enabled,
    uint Sound, uint Dialogue, uint Fog, float FogTransitionS, int Count, uint Enemy,
    float X, float Y, float Z,
    string Intel, string SubHeader, string SubText, string Subtitle, string Filter);

/// <summary>One terminal print entry: its key, line type, wait in seconds and text.</summary>
internal readonly record struct TerminalPrint(ulong Key, int Type, float WaitS, string Text);

/// <summary>A zone's baked light mode tables, with its sequence settings and position,
/// folded into the per-floor bank.</summary>
internal sealed record ZoneLightMap(byte[][][] Modes, int SequenceSections, float SequenceDelayS,
    float X, float Y, float Z);

/// <summary>One shown game timer state, folded into the per-floor bank.</summary>
internal readonly record struct TimerShown(bool Active, int Seconds, bool Blinking, string Title);

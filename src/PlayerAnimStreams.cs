using GTFO.API;
using Player;
using System.Runtime.CompilerServices;

namespace ForgeReplay;

// A spoken line: voice, event, seed, the dialog ids at its start, its subtitle and the slot.
readonly record struct SaidLine(int Voice, uint Event, uint Seed, uint InDialog, uint StartDialog, uint Subtitle, int Slot);

// One animator layer set: the state asked of it, when it started, its fade and its weight.
readonly record struct BodyLayer(int State, long StartMs, int FadeMs, int Weight);

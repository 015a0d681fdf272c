/*
 * Registers the replay viewer's key actions under one input context and offers queries on them
 * that tolerate null. Load must run first: it binds each action to a default key and mode, then
 * asks the UI to take game input for the context. Until then the action fields are null, so the
 * helpers return false or an empty name.
 */
using System;
using System.Collections.Generic;
using ForgeUI;
using UnityEngine;
namespace ForgeReplay;
static class ReplayKeys
{
    internal const string Context="replay";
    internal static KeyAction CameraNext,CameraNextKey,PlayerNext,PlayerPrevious,PlayerNextKey,PlayerPreviousKey,Auto,Free,Above,Reset,Play,Back,Forward,Rewind,FastForward,Close,PreviousMark,NextMark,MarkBack,MarkForward,Faster,Slower,FrameBack,FrameForward,ToStart,ToEnd,Scores,Chat,Help,HideUi,Rise,Sink,Fast,Enemy,PathMark,PathClear,PathPlay;
    /// <summary>
    /// Watch slots one to four get default keys Alpha1 to Alpha4 in Load, in index order.
    /// </summary>
    internal static readonly KeyAction[] Watch=new KeyAction[4];
    /// <summary>
    /// Per action, caches the chord key string and the KeyCode parsed from it, so parsing only
    /// repeats when the bound key changes.
    /// </summary>
    static readonly Dictionary<KeyAction,(string,KeyCode)> Codes=new();
    /// <summary>
    /// Left and right arrow each carry two actions: OnDown for a single step and WhileHeld for
    /// continuous scrubbing.
    /// </summary>
    internal static void Load(UIKitMod ui){CameraNext=Bind("CameraNext","Mouse0");CameraNextKey=Bind("CameraNextKey","V");PlayerNext=Bind("PlayerNext","Mouse1");PlayerPrevious=Bind("PlayerPrevious","Shift+Mouse1");PlayerPreviousKey=Bind("PlayerPreviousKey","LeftBracket");PlayerNextKey=Bind("PlayerNextKey","RightBracket");for(int i=0;i<4;i++)Watch[i]=Bind("Watch"+(i+1),"Alpha"+(i+1));Auto=Bind("Auto","Alpha0");Free=Bind("Free","F");Above=Bind("Above","T");Reset=Bind("Reset","Mouse2");Play=Bind("Play","Space");Back=Bind("Back","LeftArrow",KeyMode.OnDown);Forward=Bind("Forward","RightArrow",KeyMode.OnDown);Rewind=Bind("Rewind","LeftArrow",KeyMode.WhileHeld);FastForward=Bind("FastForward","RightArrow",KeyMode.WhileHeld);PreviousMark=Bind("PreviousMark","Shift+LeftArrow");NextMark=Bind("NextMark","Shift+RightArrow");MarkBack=Bind("MarkBack","Mouse3");MarkForward=Bind("MarkForward","Mouse4");Faster=Bind("Faster","UpArrow");Slower=Bind("Slower","DownArrow");FrameBack=Bind("FrameBack","Comma");FrameForward=Bind("FrameForward","Period");ToStart=Bind("ToStart","Home");ToEnd=Bind("ToEnd","End");Scores=Bind("Scores","Tab");Chat=Bind("Chat","Return");Help=Bind("Help","Slash");HideUi=Bind("HideUi","F1");Rise=Bind("Rise","E");Sink=Bind("Sink","Q");Fast=Bind("Fast","LeftShift");Enemy=Bind("Enemy","G");PathMark=Bind("PathMark","K");PathClear=Bind("PathClear","Shift+K");PathPlay=Bind("PathPlay","L");Close=Bind("Close","Escape");ui.TakeGameInput(Context);
    // Local function that captures ui. The label key is the lower-cased name, so "PlayerNext"
    // gives "keys.playernext"; the mode defaults to Toggle.
    KeyAction Bind(string name,string key,KeyMode mode=KeyMode.Toggle)=>ui.AddKeyAction(name,"keys."+name.ToLowerInvariant(),"keys.group",key,mode,Context);}
    internal static bool Pressed(KeyAction action)=>action?.Pressed==true;internal static bool Held(KeyAction action)=>action?.Held==true;internal static bool Released(KeyAction action)=>action?.Released==true;
    internal static bool HeldAnyModifiers(KeyAction action)
    {
        if(action==null)return false;
        if(action.Held)return true;
        string key=action.Chord.Key;
        // Re-parses when the chord key differs from the cached one. A key name that is not a
        // KeyCode member maps to None, so the method then returns false.
        if(!Codes.TryGetValue(action,out var code)||code.Item1!=key)code=(key,Enum.TryParse<KeyCode>(key,out var value)?value:KeyCode.None);
        Codes[action]=code;
        return code.Item2!=KeyCode.None&&Input.GetKey(code.Item2);
    }
    internal static string Name(KeyAction action)=>action?.Name??"";
}

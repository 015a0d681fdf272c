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
    /// Slots 0 to 3 are bound to Alpha1 to Alpha4 as Watch1 to Watch4.
    /// </summary>
    internal static readonly KeyAction[] Watch=new KeyAction[4];
    static readonly Dictionary<KeyAction,(string,KeyCode)> Codes=new();
    /// <summary>
    /// LeftArrow and RightArrow each drive two actions, one OnDown and one WhileHeld.
    /// Shift+LeftArrow and Shift+RightArrow add the mark jumps.
    /// </summary>
    internal static void Load(UIKitMod ui){CameraNext=x("CameraNext","Mouse0");CameraNextKey=x("CameraNextKey","V");PlayerNext=x("PlayerNext","Mouse1");PlayerPrevious=x("PlayerPrevious","Shift+Mouse1");PlayerPreviousKey=x("PlayerPreviousKey","LeftBracket");PlayerNextKey=x("PlayerNextKey","RightBracket");for(int i=0;i<4;i++)Watch[i]=x("Watch"+(i+1),"Alpha"+(i+1));Auto=x("Auto","Alpha0");Free=x("Free","F");Above=x("Above","T");Reset=x("Reset","Mouse2");Play=x("Play","Space");Back=x("Back","LeftArrow",KeyMode.OnDown);Forward=x("Forward","RightArrow",KeyMode.OnDown);Rewind=x("Rewind","LeftArrow",KeyMode.WhileHeld);FastForward=x("FastForward","RightArrow",KeyMode.WhileHeld);PreviousMark=x("PreviousMark","Shift+LeftArrow");NextMark=x("NextMark","Shift+RightArrow");MarkBack=x("MarkBack","Mouse3");MarkForward=x("MarkForward","Mouse4");Faster=x("Faster","UpArrow");Slower=x("Slower","DownArrow");FrameBack=x("FrameBack","Comma");FrameForward=x("FrameForward","Period");ToStart=x("ToStart","Home");ToEnd=x("ToEnd","End");Scores=x("Scores","Tab");Chat=x("Chat","Return");Help=x("Help","Slash");HideUi=x("HideUi","F1");Rise=x("Rise","E");Sink=x("Sink","Q");Fast=x("Fast","LeftShift");Enemy=x("Enemy","G");PathMark=x("PathMark","K");PathClear=x("PathClear","Shift+K");PathPlay=x("PathPlay","L");Close=x("Close","Escape");ui.TakeGameInput(Context);
    KeyAction x(string name,string key,KeyMode mode=KeyMode.Toggle)=>ui.AddKeyAction(name,"keys."+name.ToLowerInvariant(),"keys.group",key,mode,Context);}
    /// <summary>
    /// A null action reads as not pressed, held or released.
    /// </summary>
    internal static bool Pressed(KeyAction action)=>action?.Pressed==true;internal static bool Held(KeyAction action)=>action?.Held==true;internal static bool Released(KeyAction action)=>action?.Released==true;
    internal static bool HeldAnyModifiers(KeyAction action)
    {
        if(action==null)return false;
        // If the full chord is not held, fall back to the bare key. This way Shift+LeftArrow still
        // counts as LeftArrow being held.
        if(action.Held)return true;
        string key=action.Chord.Key;
        // The key string is cached with its parsed code, so it is parsed again only when the
        // binding's key text changes. A key name that is not a KeyCode becomes None, which always
        // reports false.
        if(!Codes.TryGetValue(action,out var code)||code.Item1!=key)code=(key,Enum.TryParse<KeyCode>(key,out var value)?value:KeyCode.None);
        Codes[action]=code;
        return code.Item2!=KeyCode.None&&Input.GetKey(code.Item2);
    }
    internal static string Name(KeyAction action)=>action?.Name??"";
}

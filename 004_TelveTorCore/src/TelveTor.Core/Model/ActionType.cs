namespace TelveTor.Core.Model;

/// <summary>What a command does when it fires.</summary>
public enum ActionType
{
    /// <summary>
    /// Members take implicit values from 0 upward, so inserting one mid-list renumbers every later
    /// member wherever the number is stored.
    /// </summary>
    Tap,        // press and release a pad button
    Hold,       // press and keep a pad button down until released
    Release,    // release a held pad button
    Toggle,     // hold if up, release if held
    Repeat,     // keep pressing a pad button ('keep doing it' = Repeat for *)
    Chat,       // type text or a macro into the game chat with the keyboard
    Sequence,   // several actions one after another
    Stick,      // drive a full joystick axis to a value
    Wait,       // pause before the next sequence step
    Stop,       // stop everything: cancel running actions and let go of every held control
    Mode,       // switch the QuadStick to another mode
    Raw,        // send a QuadStick command line as written
    ClickGrid,  // click the cells of a grid (or its filled slots)
    Drag,       // drag one slot onto another
    Numbers,    // show, hide or toggle the slot numbers
    ClickSlot,  // click one numbered slot
    WheelPick,  // pick a numbered option of a radial wheel
    Camera,     // a head-camera request: "centre", "calibrate", "focus game"
    TeachItem,  // learn what a slot holds under a label
    WhatItem,   // say what is in a slot
    Look,       // move the mouse: "move mouse up 150 pixels"
    Mute,       // mute or unmute the game's voice chat
    Bcast,      // talk to everyone on the game's voice chat
    Com         // talk on the team's voice channel
}

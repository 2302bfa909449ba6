namespace TelveTor.Core.Model;

/// <summary>What a command does when it fires.</summary>
public enum ActionType
{
    Tap,        // press and release a pad button
    Hold,       // press and keep a pad button down until released
    Release,    // release a held pad button
    Toggle,     // hold if up, release if held
    Repeat,     // keep pressing a pad button ('keep doing it' = Repeat for *)
    Chat,       // type text or a macro into the game chat with the keyboard
    Sequence,   // several actions one after another
    Stick,      // drive a full joystick axis to a value
    Wait,       // pause before the next sequence step
    Stop,       // stop an action only this command started
    Mode,       // switch the command file to another mode
    Raw,        // poke an arbitrary pad byte by byte offset
    ClickGrid,  // left-click the true pointer at a point on the screen grid
    Drag,       // drag the pointer through several grid points
    Numbers,    // left-click the numbered item for a quantity: "17" or "17 by 8"
    ClickSlot,  // open a page, then left-click a slot, then close: "click slot T4 then V"
    WheelPick,  // left-click a radial item: "WhatItem chicken" reads the text that item says
    Camera,     // move the camera a direction a few steps: "look left five"
    TeachItem,  // show the scanner the named items and save each picture: "learn these drumsticks"
    WhatItem,   // say the name of what the selected radial item is: "what item"
    Look,       // move the mouse: "move mouse up 150 pixels"
    Mute,       // mute or unmute the game's voice chat
    Bcast,      // talk to everyone on the game's voice chat
    Com         // talk on the team's voice channel
}

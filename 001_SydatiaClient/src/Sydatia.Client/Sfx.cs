using System.Collections.Concurrent;
using NAudio.Wave;

namespace Sydatia.Client;

/// <summary>
/// Members take implicit values from 0 in declaration order, so inserting or reordering one shifts
/// the number of every later member.
/// </summary>
enum Sfx
{
    YourTurn, Win, Lose, Draw, Rimshot, RoundLost, Error, Avatar, Click, Join, Leave,
    ClockTick, CardDeal, CardPlace, CardsSweep, Marriage, PieceMove, PieceCapture,
    CheckerMove, CheckerCapture, CheckerWood, DiceRoll, CupShake, CupSlam, CupLift,
    TileClack, TileDraw, ShipPlace, ShotMiss, ShotHit, ShipSunk, PenMark, DiscDrop,
    ChipClick, Combo, AllIn, Check,
    Capture, Move, DraughtsCapture, DraughtsMove, Victory, Defeat, Place, Reel, Tick, Land, Flourish,
    Erase, Paint, Success, FinalWin, Loss, GameWon, GameLost, Lose1, Lose2, Wordle, Flag, Golf, Deal
}

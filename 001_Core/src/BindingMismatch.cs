/*
 * Pairs a binding's expected key and modifier with the actual ones.
 */
using System;
using SharedLib;

namespace Core;

/// <summary>
/// Two instances compare equal only when all five fields match.
/// </summary>
public readonly record struct BindingMismatch(
    BindingID BindingId,
    ConsoleKey ExpectedKey,
    ModifierKey ExpectedModifier,
    ConsoleKey ActualKey,
    ModifierKey ActualModifier);

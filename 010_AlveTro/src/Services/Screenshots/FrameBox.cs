/*
 * Immutable value holding an integer X and Y position plus a width and height, compared by value.
 */
namespace AlveTro.Services.Screenshots;

public readonly record struct FrameBox(int X, int Y, int Width, int Height);

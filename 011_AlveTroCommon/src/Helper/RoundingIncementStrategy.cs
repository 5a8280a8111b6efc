/*
 * Lists three rounding directions, Down, Up and Closest, valued 0, 1 and 2.
 */
namespace AlveTro.Common.Helper;

public enum RoundingIncementStrategy
{
    Down,
    Up,
    Closest
}

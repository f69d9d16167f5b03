/*
 * Holds two fixed integer arrays: four Cards and five Rows.
 */
namespace Evnomex.Avalonia.ViewModels;
public static class Placeholders
{
    public static readonly int[] Cards = [1, 2, 3, 4];
    public static readonly int[] Rows = [1, 2, 3, 4, 5];
}

namespace App.Resources;

internal static class StringTable
{
}

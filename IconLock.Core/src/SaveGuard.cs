/*
 * Judges a proposed save by its icon count against the existing layout.
 */
namespace IconLock.Core;

public static class SaveGuard
{
    public static SaveVerdict Evaluate(DesktopLayout? existing, int newCount)
    {
        if (newCount == 0) return SaveVerdict.Empty;
        // E.g. 10 saved, 4 new: 8 < 10 gives SuspiciousDrop.
        if (existing is not null && existing.Icons.Count >= 4 && newCount * 2 < existing.Icons.Count)
            return SaveVerdict.SuspiciousDrop;
        return SaveVerdict.Ok;
    }
}

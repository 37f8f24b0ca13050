/*
 * Returns the smallest non-negative ID not in reservedIds; for example {0, 1, 3} gives 2.
 * Duplicates are harmless, null throws, and a fully reserved range throws.
 */
namespace REPOModSkillTree;

internal static class MenuPageIdAllocator
{
    internal static int FindAvailable(System.Collections.Generic.IEnumerable<int> reservedIds)
    {
        if (reservedIds == null) throw new System.ArgumentNullException(nameof(reservedIds));
        var reserved = new System.Collections.Generic.HashSet<int>(reservedIds);
        int candidate = 0;
        while (reserved.Contains(candidate))
        {
            if (candidate == int.MaxValue)
                throw new System.InvalidOperationException("No non-negative menu page ID is available.");
            candidate++;
        }
        return candidate;
    }
}

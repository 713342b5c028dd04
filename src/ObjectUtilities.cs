using System;
using System.Collections.Generic;

public static class ObjectUtilities
{
    public static Guid GenerateUniqueID()
    {
        return Guid.NewGuid();
    }

    /// <summary>
    /// True if the two lists contain the same distinct elements regardless of order (set equality; duplicates are ignored).
    /// </summary>
    public static bool ListsAreEqualIgnoreOrder<T>(List<T> list1, List<T> list2)
    {
        // HashSet uses the default equality comparer, so T needs consistent Equals/GetHashCode; a
        // null list throws here.
        HashSet<T> set1 = new HashSet<T>(list1);
        HashSet<T> set2 = new HashSet<T>(list2);
        return set1.SetEquals(set2);  // Checks if they have the same elements, ignoring order
    }
}

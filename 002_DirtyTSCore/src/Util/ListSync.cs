/*
 * Reorders a list in place so it matches a key list while reusing the items that already exist.
 */
namespace DirtyTS.Core.Util;

/// <summary>Synchronizacja wyswietlanej kolekcji z docelowa lista kluczy:
/// usuwa znikniete elementy, przestawia istniejace przez <c>move</c> i wstawia tylko brakujace.
/// Dzieki temu istniejace elementy i ich stan przetrwaja odswiezenie, a kolekcja
/// odpowiada nowej liscie co do elementu i kolejnosci.</summary>
public static class ListSync
{
    public static void Apply<T, TKey>(IList<T> items, IReadOnlyList<TKey> target,
        Func<T, TKey> keyOf, Func<TKey, T> create, Action<int, int> move) where TKey : notnull
    {
        var want = new HashSet<TKey>(target);
        // Removal goes backwards so that removing an item does not shift the items still to be
        // checked.
        for (int i = items.Count - 1; i >= 0; i--)
            if (!want.Contains(keyOf(items[i]))) items.RemoveAt(i);

        for (int i = 0; i < target.Count; i++)
        {
            var k = target[i];
            // Here items 0..i-1 already match target 0..i-1, so the search for key k starts after
            // position i.
            if (i < items.Count && EqualityComparer<TKey>.Default.Equals(keyOf(items[i]), k)) continue;

            var found = -1;
            for (int j = i + 1; j < items.Count; j++) if (EqualityComparer<TKey>.Default.Equals(keyOf(items[j]), k)) { found = j; break; }
            // The loop keeps reading items, so move must reorder items itself. Items [A,B,C] with
            // target [C,A,B] give move(2,0) and then two matches.
            if (found >= 0) move(found, i);
            else items.Insert(i, create(k));
        }
    }
}

namespace PellaDex.Sim;

/// <summary>
/// A port of the MSVC runtime's qsort, reproducing its order for equal elements. It is a quicksort
/// on the middle element with an explicit stack for the larger part. Ranges of at most eight
/// elements are selection-sorted.
/// </summary>
public static class MsvcSort {
  /// <summary>
  /// A different bound changes which ranges are selection-sorted, and with it the order of equal
  /// elements.
  /// </summary>
  private const int ShortRange = 8;

  public static void Sort<T>(Span<T> items, Comparison<T> compare) {
    if (items.Length < 2) {
      return;
    }
    // Going on with the smaller part keeps this stack about log2(n) entries deep at most.
    var subfiles = new Stack<(int Lo, int Hi)>();
    int lo = 0;
    int hi = items.Length - 1;
    while (true) {
      int width = hi - lo + 1;
      if (width > ShortRange) {
        Swap(items, lo + width / 2, lo);
        int cut = lo;
        int right = hi + 1;
        while (true) {
          cut++;
          if (cut > hi || compare(items[cut], items[lo]) > 0) {
            do {
              right--;
            } while (right > lo && compare(items[right], items[lo]) >= 0);
            if (right < cut) {
              break;
            }
            Swap(items, cut, right);
          }
        }
        // Now lo..right-1 holds nothing above the pivot and cut..hi nothing below it. Any elements
        // between right and cut equal the pivot and are already in place.
        Swap(items, lo, right);
        // Go on with the smaller part and stack the larger one.
        if (right - lo <= hi - cut) {
          if (cut < hi) {
            subfiles.Push((cut, hi));
          }
          // A one-element part is already in place, so it is neither stacked nor continued.
          if (lo + 1 < right) {
            hi = right - 1;
            continue;
          }
        } else {
          if (lo + 1 < right) {
            subfiles.Push((lo, right - 1));
          }
          if (cut < hi) {
            lo = cut;
            continue;
          }
        }
      } else {
        SelectionSort(items, lo, hi, compare);
      }
      if (subfiles.Count == 0) {
        return;
      }
      (lo, hi) = subfiles.Pop();
    }
  }

  /// <summary>Selection-sorts <paramref name="items"/>[<paramref name="lo"/>..<paramref name="hi"/>].
  /// The scan only ever takes a strictly greater element, so the first of equal largest elements
  /// goes to the top.</summary>
  private static void SelectionSort<T>(Span<T> items, int lo, int hi, Comparison<T> compare) {
    while (hi > lo) {
      int j = lo;
      for (int scan = lo + 1; scan <= hi; scan++) {
        if (compare(items[scan], items[j]) > 0) {
          j = scan;
        }
      }
      Swap(items, j, hi);
      hi--;
    }
  }

  /// <summary>Interchanges two elements.</summary>
  private static void Swap<T>(Span<T> items, int a, int b) {
    if (a == b) {
      return;
    }
    ref T left = ref items[a];
    ref T right = ref items[b];
    T saved = items[b];
    T overwritten = items[a];
    left = saved;
    right = overwritten;
  }
}

using System;

namespace PellaDex.Data.Views;

// A (list, index) string-table reference.
public readonly record struct TextRef(int List, int Index);

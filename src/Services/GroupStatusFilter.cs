namespace DiskToolkit.Services;

/// <summary>Which groups the results window shows by their marks.</summary>
public enum GroupStatusFilter
{
    All,
    WithMarks,
    WithoutMarks,
    AllCopiesMarked
}

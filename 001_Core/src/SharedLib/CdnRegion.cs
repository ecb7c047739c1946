namespace SharedLib;

/// <summary>Region of the icon CDN; 0 is never a valid region (the browser stores 0 for "no choice").</summary>
public enum CdnRegion
{
    US = 1,
    EU = 2,
    KR = 3,
    TW = 4,
}

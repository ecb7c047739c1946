namespace Core;

/// <summary>Комплект: репозитории и их папки в сборке.</summary>
public sealed record AddonPackage(string Title, string[] Repos, string[] Folders);

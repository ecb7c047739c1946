namespace Core;

/// <summary>Mail recipient and the items never mailed; the browser's storage restores both.</summary>
public interface IMailSettingsService
{
    string Recipient { get; }
    IReadOnlyCollection<int> ExcludedItems { get; }

    void SetRecipient(string recipient);
    void SetExclusions(int[] itemIds);
}

public sealed class MailSettingsService : IMailSettingsService
{
    private volatile string recipient = string.Empty;
    private volatile int[] excluded = [];

    public string Recipient => recipient;
    public IReadOnlyCollection<int> ExcludedItems => excluded;

    public void SetRecipient(string recipient) => this.recipient = recipient.Trim();

    public void SetExclusions(int[] itemIds) => excluded = itemIds.Distinct().ToArray();
}

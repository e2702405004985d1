namespace VeldeRia;

/// <summary>
/// A text input that the view reads back by Id. MaxLength 0 means no limit.
/// </summary>
public sealed record Field : ScreenItem
{
    public Field(string id, string label, string placeholder, int maxLength = 0,
        bool secret = false, bool autocomplete = false, bool multiline = false)
    {
        Id = id;
        Label = label;
        Placeholder = placeholder;
        MaxLength = maxLength;
        Secret = secret;
        Autocomplete = autocomplete;
        Multiline = multiline;
    }

    public string Id { get; }
    public string Label { get; }
    public string Placeholder { get; }
    public int MaxLength { get; }
    public bool Secret { get; }
    public bool Autocomplete { get; }
    public bool Multiline { get; }
}

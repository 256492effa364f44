namespace Mono.Options
{
    /// <summary>
    /// Callback receiving a parsed option's key and value, typed by the caller.
    /// </summary>
    public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);

    //
    // This type indicates whether an option takes an optional or a required value.
    //
    public enum OptionValueType
    {
        None,
        Optional,
        Required
    };
}

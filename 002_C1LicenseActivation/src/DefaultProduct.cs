using System;

/// <summary>
/// A product as Activation reads it. The licensed products derive from it and override its
/// members; this program ships none of them.
/// </summary>
internal class DefaultProduct : ProductInfo
{
    public override Guid ProductId
    {
        get { return Guid.Empty; }
    }

    public override string ProductName
    {
        get { return string.Empty; }
    }

    public override Version ProductVersion
    {
        get { return new Version(); }
    }

    /// <summary>
    /// The comma-separated product codes that one licence covers.
    /// </summary>
    public virtual string ProductUrl
    {
        get { return string.Empty; }
    }
}

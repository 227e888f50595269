namespace OtrosHimnarios.Core;

/// <summary>A newer version the feed offers; the handle is the backend's own object.</summary>
public sealed record UpdateOffer(string Version, object Handle);

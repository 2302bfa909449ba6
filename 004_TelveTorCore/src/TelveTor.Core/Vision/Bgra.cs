namespace TelveTor.Core.Vision;

/// <summary>A captured image: four bytes per pixel (blue, green, red, alpha), rows <see cref="Stride"/> bytes apart.</summary>
public sealed record Bgra(byte[] Pixels, int Width, int Height, int Stride);

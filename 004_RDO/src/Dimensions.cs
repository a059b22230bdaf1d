/// <summary>
/// Plain mutable value pair holding an integer width and height.
/// </summary>
internal struct Dimensions {
  public int Width;

  public int Height;
}

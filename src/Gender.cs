/// <summary>
/// Three values with no uses in the code shown.
/// </summary>
public enum Gender
{
    mannelijk,
    vrouwelijk,
    onzijdig
}

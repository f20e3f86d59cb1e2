/// <summary>
/// Contract with one method, GetReliableHash, which returns an int that implementers define.
/// </summary>
public interface ReliablyHashable
{
    int GetReliableHash();
}

/*
 * Finds a key's value by scanning props in order; the first match wins, otherwise null.
 */
using DarkConfig;

public class PropsContainer
{
    public Prop[] props;

    public string getProp(string key) {
        foreach (var p in props) {
            if (p.key == key) {
                return p.value;
            }
        }
        return null;
    }
}

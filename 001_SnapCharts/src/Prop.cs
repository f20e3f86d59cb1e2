/*
 * A single key and value pair read from config.
 */
using DarkConfig;

public class Prop {

    public string key;
    public string value;
}

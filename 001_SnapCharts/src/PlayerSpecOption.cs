/// <summary>
/// Holds a name and its code, both set by the constructor.
/// </summary>
class PlayerSpecOption
{
    public string name;
    public string code;
    public PlayerSpecOption(string optionName, string optionCode){
        name = optionName;
        code = optionCode;
    }
}

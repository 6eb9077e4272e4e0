namespace lanvozo
{
    public partial class App { }
}

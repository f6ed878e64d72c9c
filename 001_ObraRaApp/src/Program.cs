namespace ObraRa.App;

// SKELETON: to be written.
public static class Program
{
    public static void Main(string[] args) { }
}

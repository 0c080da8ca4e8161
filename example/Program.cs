using GearManners.Example;

// Reads one command a line from standard input until "quit" or its end; see README.md.
using (var host = new Host())
{
    string line;
    while ((line = System.Console.ReadLine()) != null && line.Trim() != "quit")
    {
        if (System.Console.IsInputRedirected) System.Console.WriteLine("> " + line);
        host.Run(line);
    }
}

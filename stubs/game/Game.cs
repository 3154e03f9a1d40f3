// Stand-in for the game client, Metin2Release.exe: it only shows that it was started, by writing
// started.txt in its working folder.
using System;
using System.IO;

internal static class Game
{
    static void Main(string[] args)
    {
        File.WriteAllText("started.txt", "Metin2Release started in " + Environment.CurrentDirectory + Environment.NewLine);
    }
}

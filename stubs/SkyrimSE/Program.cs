// Stand-in for the game's SkyrimSE.exe; only its file version is read.
static class Program { static void Main() { } }

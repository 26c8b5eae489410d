// Stand-in for the device agent (ESYS_Device_Agent.exe): says that it started, and where, then exits.
class Agent
{
    static void Main() { System.Console.WriteLine("device agent stand-in started in " + System.Environment.CurrentDirectory); }
}

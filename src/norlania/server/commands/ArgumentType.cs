/*
 * Enumerates kinds of command argument, numbered from one rather than zero.
 */
namespace norlania.server.commands
{
    public enum ArgumentType{String=1, Int, Float, FileName, Folder};
}

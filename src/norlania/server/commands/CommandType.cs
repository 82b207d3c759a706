/*
 * Kinds of command; Get and Set fix how many words are expected.
 */
namespace norlania.server.commands
{
    public enum CommandType {
        Action = 1,
    
        Get,
        Set
    };
}

/*
 * The outcome of a command run for the program: whether it ended normally, and what it printed.
 */
namespace Sytaro.Core.Common
{
    public interface IGenericResponse
    {
        bool IsNormalExit { get; }
        string Response { get; }
    }
}

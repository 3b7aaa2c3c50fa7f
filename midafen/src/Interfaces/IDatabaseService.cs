/*
 * Contract to initialise the database asynchronously and to check synchronously whether it exists.
 */
using System.Threading.Tasks;

namespace midafen
{
    public interface IDatabaseService
    {
        Task InitialiseAsync();
        bool DatabaseExists();
    }
}

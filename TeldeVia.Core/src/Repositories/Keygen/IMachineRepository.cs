/*
 * Contract for asynchronously loading and saving the Machine record used by the Keygen
 * repositories.
 */
using TeldeVia.Core.Models.Keygen;
using System.Threading.Tasks;
namespace TeldeVia.Core.Repositories.Keygen;

public interface IMachineRepository
{
    Task<Machine> GetMachineAsync();

    System.Threading.Tasks.Task SaveMachineAsync(Machine machine);
}

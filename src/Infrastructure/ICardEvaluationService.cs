/*
 * Turns raw card code data, passed as a string, into an OssCardSpecification asynchronously.
 */
using System.Threading.Tasks;

using Ixdalin.OSSSO.OSDPForOSS.OSDP;

namespace Ixdalin.OSSSO.OSDPForOSS.Infrastructure
{
    public interface ICardEvaluationService
    {
        Task<OssCardSpecification> GetCardSpecificationAsync(string codeData);
    }
}

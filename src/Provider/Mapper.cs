/*
 * Receives Mapster's TypeAdapterConfig through IRegister for type mapping setup.
 */
using Mapster;

namespace Zalvirio.Analysis.Web.Core.Provider;

public class Mapper : IRegister
{
    
    public void Register(TypeAdapterConfig config)
    {
    }
}

using QuavoTix.Core.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace QuavoTix.Infrastructure.Data;

// The model differs by ISecretProtector instance (the converters capture it);
// without this the model cache would serve one protector's converters to another.
internal sealed class ProtectorModelCacheKeyFactory : IModelCacheKeyFactory
{
    public object Create(DbContext context, bool designTime)
        => (context.GetType(), (context as QuavoTixDbContext)?.Protector, designTime);
}

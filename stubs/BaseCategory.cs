// Stand-in for GALREVAN.BaseCategory (the maker's own library, not to be had here): only its registration,
// as no BaseCategory service is used by this library.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.BaseCategory.Business
{
    public static class BaseCategoryServiceCollectionExtensions
    {
        public static IServiceCollection RegisterBaseCategoryComponents(this IServiceCollection services, IConfiguration configuration)
        {
            return services;
        }
    }
}

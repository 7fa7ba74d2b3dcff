/*
 * Looks up the permission validator for an application from its string id.
 */
namespace GALREVAN.ProjectManagement.Business
{
    using System.Threading.Tasks;

    public interface IPermissionValidatorResolver
    {
        Task<IPermissionValidator> GetPermissionValidator(string applicationId);
    }
}

/*
 * Holds one compile-time string constant, inlined into every caller at build.
 */
namespace GALREVAN.ProjectManagement.Business
{
    public class PMConstants
    {
        public const string ProjectManagementModuleName = "ProjectManagement";
    }
}

using GALREVAN.Framework.Common.Configs;

namespace GALREVAN.ProjectManagement.Business
{
    public class ProjectManagementDBSettings : DBSettings
    {
        public ProjectManagementDBSettings()
        {
        }
    }
}

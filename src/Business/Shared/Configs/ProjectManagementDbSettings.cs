/*
 * Subclasses DBSettings without adding members; its empty constructor only runs the base one.
 */
using GALREVAN.Framework.Common.Configs;

namespace GALREVAN.ProjectManagement.Business
{
    public class ProjectManagementDbSettings : DBSettings
    {
        public ProjectManagementDbSettings()
        {
        }
    }
}

/*
 * Same shape as ProjectManagementDbSettings: a member-less DBSettings subclass with a distinct
 * type.
 */
using GALREVAN.Framework.Common.Configs;

namespace GALREVAN.ProjectManagement.Business
{
    public class ProjectReportDBSettings : DBSettings
    {
        public ProjectReportDBSettings()
        {
        }
    }
}

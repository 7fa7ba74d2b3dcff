/*
 * Declares storage access for ProjectTemplate records within an application: paging with a
 * TemplateQueryModel, lookup by id or code, saving with an actor id, and single or bulk deletion.
 */
namespace GALREVAN.ProjectManagement.Business
{
    using GALREVAN.Framework.Common;
    using GALREVAN.ProjectManagement.Entities;
    using GALREVAN.ProjectManagement.Models;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface IProjectTemplateRepository
    {
        /// <summary>
        /// Holds the text ProjectTemplateCodeExist through nameof, so it can serve as a string
        /// error key.
        /// </summary>
        public const string ProjectTemplateCodeExist = nameof(IProjectTemplateRepository.ProjectTemplateCodeExist);

        Task<Pagination<ProjectTemplate>> GetAllAsync(Guid applicationId, TemplateQueryModel queryModel);
        Task<ProjectTemplate> FindAsync(Guid applicationId, Guid templateId);
        Task<ProjectTemplate> FindAsync(Guid applicationId, string templateCode);

        Task<ProjectTemplate> SaveAsync(Guid applicationId, ProjectTemplate template, Guid actorId);

        Task<ProjectTemplate> DeleteAsync(Guid applicationId, Guid templateId);
        Task<List<ProjectTemplate>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds);
    }
}

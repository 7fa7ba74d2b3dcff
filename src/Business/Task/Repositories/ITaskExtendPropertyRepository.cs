/*
 * Declares storage for extended properties of tasks within an application. Properties are read by
 * one task id or many, patched one model or a batch at a time under an actor id, and deleted by
 * task id or by an array of ids.
 */
namespace GALREVAN.ProjectManagement.Business
{
    using System;
    using System.Collections.Generic;
    using System.Linq.Expressions;
    using System.Threading.Tasks;
    using GALREVAN.Framework.Business;
    using GALREVAN.Framework.Common;
    using GALREVAN.Framework.DB;
    using GALREVAN.ProjectManagement.Entities;
    using GALREVAN.ProjectManagement.Models;

    public interface ITaskExtendPropertyRepository
    {
        Task<PmTaskExtendProperty> GetTaskExtendPropertiesAsync(Guid applicationId, Guid taskId);
        Task<IEnumerable<PmTaskExtendProperty>> GetTasksExtendPropertiesAsync(Guid applicationId, IEnumerable<Guid> taskIds);
        /// <summary>
        /// Both patch overloads return the resulting records, one or a sequence.
        /// </summary>
        Task<PmTaskExtendProperty> PatchUpdateAsync(Guid applicationId, PmTaskExtendPropertyPatchRequestModel model, Guid actorId);
        Task<IEnumerable<PmTaskExtendProperty>> PatchUpdateAsync(Guid applicationId, IEnumerable<PmTaskExtendPropertyPatchRequestModel> models, Guid actorId);
        Task<PmTaskExtendProperty> DeleteAsync(Guid applicationId, Guid taskId);        
        Task<IEnumerable<PmTaskExtendProperty>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds);
    }
}

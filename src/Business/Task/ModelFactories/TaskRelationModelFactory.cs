/*
 * Turns RelatedTaskModel input into PmTaskRelation rows for a given task id, one at a time or for
 * a whole list, with that id stored as Object1Key.
 */
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Models;
using System;
using System.Collections.Generic;
using GALREVAN.Framework.Common;
using System.Threading.Tasks;

namespace GALREVAN.ProjectManagement.Business
{
    public class TaskRelationModelFactory : ITaskRelationModelFactory
    {
        public Task<PmTaskRelation> ConvertToPmTaskRelation(Guid id, RelatedTaskModel model)
        {
            if (model == null)
            {
                return Task.FromResult<PmTaskRelation>(null);
            }
            
            // A relation without an Id gets a new one. Object2Key is null when RelationTaskId is
            // null. When RelationTaskId is Guid.Empty, the nested Task's Id is used, or null if
            // there is no Task. Otherwise RelationTaskId is stored as a string.
            PmTaskRelation relation = new PmTaskRelation()
            {
                Id = model.RelationId == Guid.Empty ? Guid.NewGuid() : model.RelationId,
                RelationTypeObj = model.RelationType,
                Object1Key = id,
                Object2Key = model.RelationTaskId != null
                    ? (model.RelationTaskId == Guid.Empty
                        ? (string.IsNullOrEmpty(model.Task?.Id.ToString()) ? null : model.Task?.Id.ToString())
                        : model.RelationTaskId.ToString())
                    : null,
                Object2Name = model.Name
            };
            
            return Task.FromResult(relation);
        }

        public async Task<IEnumerable<PmTaskRelation>> ConvertToPmTaskRelations(Guid id, IEnumerable<RelatedTaskModel> models)
        {
            if (models == null)
            {
                return null;
            }

            // Null items in the list yield null entries rather than being skipped.
            return await models.SelectAsync(async x => await ConvertToPmTaskRelation(id, x));
        }
        
    }
}

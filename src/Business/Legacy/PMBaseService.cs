/*
 * Base for project-management services that holds a permission validator and logger and offers
 * overridable helpers: one fills in default owner and management lists from the acting user, one
 * rejects an actor who holds none of the validator's edit rights, and one rebuilds an entity's ACL
 * from its parent entities.
 */
using LinqKit;
using GALREVAN.Framework.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Entities.Interfaces;
using GALREVAN.ProjectManagement.Models;
using System;
using System.Collections.Generic;
using GALREVAN.BaseCategory.Business;



namespace GALREVAN.ProjectManagement.Business
{
    public class PMBaseService
    {
        protected readonly IPermissionValidator PermissionValidator;
        protected readonly Microsoft.Extensions.Logging.ILogger<PMBaseService> Logger;
        public PMBaseService(
            IPermissionValidator permissionValidator
            , Microsoft.Extensions.Logging.ILogger<PMBaseService> logger
            )
            : base()
        {
            PermissionValidator = permissionValidator;
            Logger = logger;
        }

        /// <summary>
        /// A null entity is left untouched. Owners are filled first, so the management list copies
        /// a list that is never empty: an entity with no owners and no managers, edited by user 7,
        /// ends with both lists set to ["7"]. Non-empty lists are kept as they are.
        /// </summary>
        protected virtual void SetOwnerIfNeeded(IPmUsersEntity entity, RequestUser actor)
        {
            if (entity == null)
            {
                return;
            }
            if (entity.OwnerObj == null || entity.OwnerObj.Count == 0)
            {
                entity.OwnerObj = new List<string>();
                entity.OwnerObj.Add(actor.UserId.ToString());
            }

            if (entity.ManagementObj == null || entity.ManagementObj.Count == 0)
            {
                entity.ManagementObj = new List<string>();
                entity.ManagementObj.AddRange(entity.OwnerObj);
            }
        }

        protected virtual void SetPermission(IPmUsersEntity entity, RequestUser actor)
        {
            if (entity == null)
            {
                return;
            }

            // This only throws when all eight checks deny, so a single granted right lets the call
            // pass. It changes no state on the entity.
            if (!PermissionValidator.AllowToModify(entity, actor)
                && !PermissionValidator.AllowToChangeStatus(entity, actor)
                && !PermissionValidator.AllowToModifyCoordinator(entity, actor)
                && !PermissionValidator.AllowToModifyFromDate(entity, actor)
                && !PermissionValidator.AllowToModifyToDate(entity, actor)
                && !PermissionValidator.AllowToModifyFinishDate(entity, actor)
                && !PermissionValidator.AllowToCreateSubTasks(entity, actor)
                && !PermissionValidator.AllowToModifyManager(entity, actor))
            {
                throw new InvalidOperationException("DoNotAllowToModify");
            }
        }

        protected virtual void SetACL(PmBaseEntity baseEntity, IEnumerable<PmBaseEntity> parentEntities)
        {
            // The assignment overwrites any existing ACLObject with the builder's result for this
            // entity and its parents.
            baseEntity.ACLObject = AclObjectBuilder.BuildAcl(baseEntity, baseEntity, parentEntities);
        }

    }

}

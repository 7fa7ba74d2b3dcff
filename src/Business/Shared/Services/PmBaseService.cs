/*
 * Shared security helpers for project-management services: they fill empty owner and management
 * lists from the acting user, reject work when the injected validator grants no change right, and
 * rebuild an entity's ACL from itself and its parents.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Entities.Interfaces;
using GALREVAN.ProjectManagement.Models;

namespace GALREVAN.ProjectManagement.Business; 

public class PmBaseService {
    protected readonly IPermissionValidator _permissionValidator;
    protected readonly ILogger<PmBaseService> _logger;

    public PmBaseService(IPermissionValidator permissionValidator, ILogger<PmBaseService> logger) {
        _permissionValidator = permissionValidator;
        _logger = logger;
    }


    #region Security

    protected virtual void SetOwnerIfNeeded(IPmUsersEntity entity, RequestUser actor) {
        if (entity == null) {
            return;
        }

        // Only empty or missing owner lists are filled, so existing owners are never replaced.
        if (entity.OwnerObj == null || entity.OwnerObj.Count == 0) {
            entity.OwnerObj = new List<string>();
            entity.OwnerObj.Add(actor.UserId.ToString());
        }

        // Runs after the owner step because it copies OwnerObj; a new entity created by user 7
        // ends with owners and managers both ["7"].
        if (entity.ManagementObj == null || entity.ManagementObj.Count == 0) {
            entity.ManagementObj = new List<string>();
            entity.ManagementObj.AddRange(entity.OwnerObj);
        }
    }

    protected virtual void SetPermission(IPmUsersEntity entity, RequestUser actor) {
        if (entity == null) {
            return;
        }

        // Any single granted right lets the call pass; the exception is thrown only when all eight
        // checks deny.
        if (!_permissionValidator.AllowToModify(entity, actor)
            && !_permissionValidator.AllowToChangeStatus(entity, actor)
            && !_permissionValidator.AllowToModifyCoordinator(entity, actor)
            && !_permissionValidator.AllowToModifyFromDate(entity, actor)
            && !_permissionValidator.AllowToModifyToDate(entity, actor)
            && !_permissionValidator.AllowToModifyFinishDate(entity, actor)
            && !_permissionValidator.AllowToCreateSubTasks(entity, actor)
            && !_permissionValidator.AllowToModifyManager(entity, actor)) {
            throw new InvalidOperationException("DoNotAllowToModify");
        }
    }

    protected virtual void SetAcl(PmBaseEntity baseEntity, IEnumerable<PmBaseEntity> parentEntities) {
        // The entity is passed as both the first and second argument.
        baseEntity.ACLObject = AclObjectBuilder.BuildAcl(baseEntity, baseEntity, parentEntities);
    }

    #endregion
}

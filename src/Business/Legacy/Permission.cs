/*
 * Decides, for one project entity and one requesting user, which actions that user may take,
 * through three interchangeable implementations of one interface. A superuser passes every check
 * in all three classes. For anyone else, the two restrictive classes grant a right only when the
 * user's id, as a string, appears in one of the role lists the check accepts (owner, management,
 * supervisor, coordinator, assignee, viewer). BuildQueryModel stamps a non-superuser's id, and in
 * one class their roles, onto a query model. SetModelPermission copies the result of every check
 * onto a view model as flags. The classes differ only in which lists each check accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GALREVAN.Framework.Business;
using GALREVAN.ProjectManagement.Entities.Interfaces;
using GALREVAN.ProjectManagement.Models;

namespace GALREVAN.ProjectManagement.Business
{
    /// <summary>
    /// Contract shared by the three policies: one call to narrow a query for the actor, one to fill
    /// a view model's permission flags, and one boolean check per action.
    /// </summary>
    public interface IPermissionValidation
    {
        /// <summary>
        /// Returns the query it was given, possibly changed in place; the implementations here only
        /// touch it when it is a PmBaseQueryModel.
        /// </summary>
        T BuildQueryModel<T>(T q, RequestUser actor);
        PmBaseViewModel SetModelPermission(PmBaseViewModel entity, RequestUser actor);

        /// <summary>
        /// Each check returns whether the actor may perform one action on the entity; every
        /// implementation here returns true for a superuser without looking at the entity's lists.
        /// </summary>
        bool AllowToModify(IPmUsersEntity entity, RequestUser actor);
        bool AllowToChangeStatus(IPmUsersEntity entity, RequestUser actor);
        bool AllowToView(IPmUsersEntity entity, RequestUser actor);

        /// <summary>
        /// Finer-grained checks for single fields and for sub-task creation. Each is evaluated on
        /// its own, so a user can pass one of them while failing the general AllowToModify.
        /// </summary>
        bool AllowToModifyManager(IPmUsersEntity entity, RequestUser actor);
        bool AllowToModifyCoordinator(IPmUsersEntity entity, RequestUser actor);
        bool AllowToModifyFromDate(IPmUsersEntity entity, RequestUser actor);
        bool AllowToModifyToDate(IPmUsersEntity entity, RequestUser actor);
        bool AllowToModifyFinishDate(IPmUsersEntity entity, RequestUser actor);
        bool AllowToCreateSubTasks(IPmUsersEntity entity, RequestUser actor);
    }

    /// <summary>
    /// Policy that grants every right to every actor regardless of the entity; only BuildQueryModel
    /// still treats superusers differently.
    /// </summary>
    public class AllowAllModifyPermissionValidation : IPermissionValidation
    {
        public virtual T BuildQueryModel<T>(T q, RequestUser actor)
        {
            // The pattern match skips any query type other than PmBaseQueryModel and returns it
            // unchanged. A superuser leaves ActorUser untouched, so the query carries no marker
            // tying it to one user.
            if (q is PmBaseQueryModel queryModel && !actor.IsSuperUser)
            {
                queryModel.ActorUser = actor.UserId;
            }
            return q;
        }

        /// <summary>
        /// Runs each of the nine virtual checks and writes its result to the matching flag on the
        /// same instance, which is then returned. The view model is passed as the entity, so it
        /// must implement IPmUsersEntity. A subclass that overrides one check changes only that
        /// flag.
        /// </summary>
        public virtual PmBaseViewModel SetModelPermission(PmBaseViewModel entity, RequestUser actor)
        {
            entity.AllowToModify = AllowToModify(entity, actor);
            entity.AllowToChangeStatus = AllowToChangeStatus(entity, actor);
            entity.AllowToView = AllowToView(entity, actor);

            entity.AllowToModifyManager = AllowToModifyManager(entity, actor);
            entity.AllowToModifyCoordinator = AllowToModifyCoordinator(entity, actor);
            entity.AllowToModifyFromDate = AllowToModifyFromDate(entity, actor);
            entity.AllowToModifyToDate = AllowToModifyToDate(entity, actor);
            entity.AllowToModifyFinishDate = AllowToModifyFinishDate(entity, actor);
            entity.AllowToCreateSubTasks = AllowToCreateSubTasks(entity, actor);
            return entity;
        }


        /// <summary>
        /// Every check in this class returns true without reading entity or actor.
        /// </summary>
        public virtual bool AllowToView(IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }

        public virtual bool AllowToModify(IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }

        public virtual bool AllowToChangeStatus(IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }

        public virtual bool AllowToModifyManager(IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }

        public virtual bool AllowToModifyCoordinator(IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }

        public virtual bool AllowToModifyFromDate(IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }

        public virtual bool AllowToModifyToDate(IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }

        public virtual bool AllowToModifyFinishDate(IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }

        public virtual bool AllowToCreateSubTasks(IPmUsersEntity entity, RequestUser actor)
        {
            return true;
        }
    }
    

    /// <summary>
    /// Policy where assignees share editing, status, coordinator, end-date and sub-task rights with
    /// owners and management. Manager, start-date and finish-date changes stay with owners and
    /// management. Supervisors and coordinators pass only the view check, and ViewerObj is never
    /// consulted.
    /// </summary>
    public class AllowAssigneeModifyPermissionValidation : IPermissionValidation
    {
        /// <summary>
        /// Same as the allow-all policy: a non-superuser's id is written to the query as ActorUser.
        /// </summary>
        public virtual T BuildQueryModel<T>(T q, RequestUser actor) 
        {
            if (q is PmBaseQueryModel queryModel && !actor.IsSuperUser)
            {
                queryModel.ActorUser = actor.UserId;
            }
            return q;
        }

        public virtual PmBaseViewModel SetModelPermission(PmBaseViewModel entity, RequestUser actor)
        {
            entity.AllowToModify = AllowToModify(entity, actor);
            entity.AllowToChangeStatus = AllowToChangeStatus(entity, actor);
            entity.AllowToView = AllowToView(entity, actor);

            entity.AllowToModifyManager = AllowToModifyManager(entity, actor);
            entity.AllowToModifyCoordinator = AllowToModifyCoordinator(entity, actor);
            entity.AllowToModifyFromDate = AllowToModifyFromDate(entity, actor);
            entity.AllowToModifyToDate = AllowToModifyToDate(entity, actor);
            entity.AllowToModifyFinishDate = AllowToModifyFinishDate(entity, actor);
            entity.AllowToCreateSubTasks = AllowToCreateSubTasks(entity, actor);
            return entity;
        }


        /// <summary>
        /// A non-superuser may view when listed as owner, management, supervisor, coordinator or
        /// assignee.
        /// </summary>
        public virtual bool AllowToView(IPmUsersEntity entity, RequestUser actor)
        {
            if (!actor.IsSuperUser)
            {
                // The role lists are searched for the string form of the id, so an entry formatted
                // differently from UserId.ToString() does not match.
                var userId = actor.UserId.ToString();
                // Each clause is true only for a non-null, non-empty list that contains the id.
                // For a null list, ?.Count gives null, and null > 0 is false, so a missing list
                // denies instead of throwing. Access is refused only when no accepted list
                // matches.
                if (!(entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(userId)) &&
                    !(entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(userId)) &&
                    !(entity.SupervisorObj?.Count > 0 && entity.SupervisorObj.Contains(userId)) &&
                    !(entity.CoordinatorObj?.Count > 0 && entity.CoordinatorObj.Contains(userId)) &&
                    !(entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(userId)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Example: actor 42, not a superuser, with OwnerObj null, ManagementObj holding "7" and
        /// AssigneeObj holding "42". The first two clauses are false and the assignee clause is
        /// true, so the result is true. ManagerIsGodPermissionValidation.AllowToModify refuses the
        /// same entity because it ignores assignees.
        /// </summary>
        public virtual bool AllowToModify(IPmUsersEntity entity, RequestUser actor)
        {
            if (!actor.IsSuperUser)
            {
                var userId = actor.UserId.ToString();
                if (!(entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(userId)) &&
                    !(entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(userId)) &&
                    !(entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(userId)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Accepts the same three lists as AllowToModify, so in this class status changes go to
        /// exactly the users who may edit.
        /// </summary>
        public virtual bool AllowToChangeStatus(IPmUsersEntity entity, RequestUser actor)
        {
            if (!actor.IsSuperUser)
            {
                var userId = actor.UserId.ToString();
                if (!(entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(userId)) &&
                    !(entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(userId)) &&
                    !(entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(userId)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Narrower than AllowToModify: an assignee who can edit the entity still cannot change its
        /// manager.
        /// </summary>
        public virtual bool AllowToModifyManager(IPmUsersEntity entity, RequestUser actor)
        {
            if (!actor.IsSuperUser)
            {
                var userId = actor.UserId.ToString();
                if (!(entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(userId)) &&
                    !(entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(userId)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Assignees are accepted here but not in AllowToModifyManager, so an assignee may change
        /// the coordinator but not the manager.
        /// </summary>
        public virtual bool AllowToModifyCoordinator(IPmUsersEntity entity, RequestUser actor)
        {
            if (!actor.IsSuperUser)
            {
                var userId = actor.UserId.ToString();
                if (!(entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(userId)) &&
                    !(entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(userId)) &&
                    !(entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(userId)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The start date is limited to owner and management, while AllowToModifyToDate also
        /// accepts assignees; an assignee can move the end date but not the start.
        /// </summary>
        public virtual bool AllowToModifyFromDate(IPmUsersEntity entity, RequestUser actor)
        {
            if (!actor.IsSuperUser)
            {
                var userId = actor.UserId.ToString();
                if (!(entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(userId)) &&
                    !(entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(userId)))
                {
                    return false;
                }
            }
            return true;
        }

        public virtual bool AllowToModifyToDate(IPmUsersEntity entity, RequestUser actor)
        {
            if (!actor.IsSuperUser)
            {
                var userId = actor.UserId.ToString();
                if (!(entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(userId)) &&
                    !(entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(userId)) &&
                    !(entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(userId)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The finish date follows the same owner-or-management rule as the start date.
        /// </summary>
        public virtual bool AllowToModifyFinishDate(IPmUsersEntity entity, RequestUser actor)
        {
            if (!actor.IsSuperUser)
            {
                var userId = actor.UserId.ToString();
                if (!(entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(userId)) &&
                    !(entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(userId)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sub-task creation accepts the owner, assignee and management lists, the same set as
        /// AllowToModify in this class.
        /// </summary>
        public virtual bool AllowToCreateSubTasks(IPmUsersEntity entity, RequestUser actor)
        {
            if (!actor.IsSuperUser)
            {
                var userId = actor.UserId.ToString();
                if (!(entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(userId)) &&
                    !(entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(userId)) &&
                    !(entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(userId)))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Policy that accepts the widest set of lists for viewing, including ViewerObj, but limits
    /// general edits and manager, start, end and finish date changes to owners and management.
    /// Assignees keep status changes, coordinator changes and sub-task creation.
    /// </summary>
    public class ManagerIsGodPermissionValidation : IPermissionValidation
    {
        public virtual T BuildQueryModel<T>(T q, RequestUser actor)
        {
            // Besides ActorUser, a non-superuser also gets their roles copied onto the query as
            // ActorInfo.
            if (q is PmBaseQueryModel queryModel && !actor.IsSuperUser)
            {
                queryModel.ActorUser = actor.UserId;
                // ActorInfo is replaced by a new list on every call. Roles left by an earlier call
                // on the same query object are therefore discarded, not accumulated.
                queryModel.ActorInfo = new List<string>();
                // A null ListRoles yields an empty ActorInfo, so ActorInfo is never null after
                // this branch. AddRange copies the role entries into the new list, so later
                // changes to actor.ListRoles do not show up in the query.
                queryModel.ActorInfo.AddRange(actor.ListRoles ?? new List<string>());
            }
            return q;
        }
        /// <summary>
        /// The same as in the other two classes; the flags differ only through this class's checks.
        /// </summary>
        public virtual PmBaseViewModel SetModelPermission(PmBaseViewModel entity, RequestUser actor)
        {
            entity.AllowToModify = AllowToModify(entity, actor);
            entity.AllowToChangeStatus = AllowToChangeStatus(entity, actor);
            entity.AllowToView = AllowToView(entity, actor);

            entity.AllowToModifyManager = AllowToModifyManager(entity, actor);
            entity.AllowToModifyCoordinator = AllowToModifyCoordinator(entity, actor);
            entity.AllowToModifyFromDate = AllowToModifyFromDate(entity, actor);
            entity.AllowToModifyToDate = AllowToModifyToDate(entity, actor);
            entity.AllowToModifyFinishDate = AllowToModifyFinishDate(entity, actor);
            entity.AllowToCreateSubTasks = AllowToCreateSubTasks(entity, actor);
            return entity;
        }


        /// <summary>
        /// The only check in the document that consults ViewerObj. A user who appears only on the
        /// viewer list can see the entity but passes no other check in this class.
        /// </summary>
        public virtual bool AllowToView(IPmUsersEntity entity, RequestUser actor)
        {
            if (!actor.IsSuperUser)
            {
                var userId = actor.UserId.ToString();
                if (!(entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(userId)) &&
                    !(entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(userId)) &&
                    !(entity.SupervisorObj?.Count > 0 && entity.SupervisorObj.Contains(userId)) &&
                    !(entity.CoordinatorObj?.Count > 0 && entity.CoordinatorObj.Contains(userId)) &&
                    !(entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(userId)) &&
                    !(entity.ViewerObj?.Count > 0 && entity.ViewerObj.Contains(userId)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Editing is limited to owner and management. An assignee is refused here, yet
        /// AllowToChangeStatus below still grants them status changes.
        /// </summary>
        public virtual bool AllowToModify(IPmUsersEntity entity, RequestUser actor)
        {
            if (!actor.IsSuperUser)
            {
                var userId = actor.UserId.ToString();
                if (!(entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(userId)) &&
                    !(entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(userId)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Assignees are accepted for status changes, so a user refused by AllowToModify can still
        /// move the entity's status.
        /// </summary>
        public virtual bool AllowToChangeStatus(IPmUsersEntity entity, RequestUser actor)
        {
            if (!actor.IsSuperUser)
            {
                var userId = actor.UserId.ToString();
                if (!(entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(userId)) &&
                    !(entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(userId)) &&
                    !(entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(userId)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Owner or management only, the same rule as AllowToModify in this class.
        /// </summary>
        public virtual bool AllowToModifyManager(IPmUsersEntity entity, RequestUser actor)
        {
            if (!actor.IsSuperUser)
            {
                var userId = actor.UserId.ToString();
                if (!(entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(userId)) &&
                    !(entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(userId)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Assignees may change the coordinator even though this class refuses them general edits.
        /// </summary>
        public virtual bool AllowToModifyCoordinator(IPmUsersEntity entity, RequestUser actor)
        {
            if (!actor.IsSuperUser)
            {
                var userId = actor.UserId.ToString();
                if (!(entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(userId)) &&
                    !(entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(userId)) &&
                    !(entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(userId)))
                {
                    return false;
                }
            }
            return true;
        }

        public virtual bool AllowToModifyFromDate(IPmUsersEntity entity, RequestUser actor)
        {
            if (!actor.IsSuperUser)
            {
                var userId = actor.UserId.ToString();
                if (!(entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(userId)) &&
                    !(entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(userId)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Unlike the assignee-based class, the end date here is owner and management only,
        /// matching the start and finish dates.
        /// </summary>
        public virtual bool AllowToModifyToDate(IPmUsersEntity entity, RequestUser actor)
        {
            if (!actor.IsSuperUser)
            {
                var userId = actor.UserId.ToString();
                if (!(entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(userId)) &&
                    !(entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(userId)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same owner-or-management rule as the other date checks in this class.
        /// </summary>
        public virtual bool AllowToModifyFinishDate(IPmUsersEntity entity, RequestUser actor)
        {
            if (!actor.IsSuperUser)
            {
                var userId = actor.UserId.ToString();
                if (!(entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(userId)) &&
                    !(entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(userId)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sub-task creation keeps assignees, so an assignee refused by AllowToModify can still add
        /// sub-tasks.
        /// </summary>
        public virtual bool AllowToCreateSubTasks(IPmUsersEntity entity, RequestUser actor)
        {
            if (!actor.IsSuperUser)
            {
                var userId = actor.UserId.ToString();
                if (!(entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(userId)) &&
                    !(entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(userId)) &&
                    !(entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(userId)))
                {
                    return false;
                }
            }
            return true;
        }
    }
}

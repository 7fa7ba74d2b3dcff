/*
 * Computes what a request user may do with a project-management item from the user and role lists
 * stored on the item, and narrows queries for users without supervisor rights. Callers pass a view
 * model to SetModelPermission, which runs each abstract check and writes the results onto the
 * model as flags. The concrete validator answers every check the same way: an elevated right
 * grants it at once; otherwise the user's id or one of their roles must appear in a set of lists
 * on the item. BuildQueryModel works on query models and attaches the user's id and roles when no
 * supervisor right applies.
 */
using System.Linq;
using GALREVAN.Framework.Business;
using System.Collections.Generic;
using GALREVAN.ProjectManagement.Entities.Interfaces;
using GALREVAN.ProjectManagement.Models;

namespace GALREVAN.ProjectManagement.Business
{
    /// <summary>
    /// Holds the shared flow and the elevated-right tests; subclasses supply the per-permission
    /// rules.
    /// </summary>
    public abstract class BasePermissionValidator : IPermissionValidator
    {
        /// <summary>
        /// Fills all eleven permission flags on the model passed in and returns that same instance,
        /// so callers can use it directly. The model is handed to each check as IPmUsersEntity.
        /// </summary>
        public virtual GALREVAN.ProjectManagement.Models.PmBaseViewModel SetModelPermission(GALREVAN.ProjectManagement.Models.PmBaseViewModel entity,RequestUser actor)
        {
            // Each flag comes from its own check. In the concrete validator those checks read only
            // the item's user lists, never these flags, so the assignment order does not change
            // the results.
            entity.AllowToModify = AllowToModify(entity, actor);
            entity.AllowToChangeStatus = AllowToChangeStatus(entity, actor);
            entity.AllowToView = AllowToView(entity, actor);
            entity.AllowToModifyManager = AllowToModifyManager(entity, actor);
            entity.AllowToModifyAssignee = AllowToModifyAssignee(entity, actor);
            entity.AllowToModifySupervisor = AllowToModifySupervisor(entity, actor);
            entity.AllowToModifyCoordinator = AllowToModifyCoordinator(entity, actor);
            entity.AllowToModifyFromDate = AllowToModifyFromDate(entity, actor);
            entity.AllowToModifyToDate = AllowToModifyToDate(entity, actor);
            entity.AllowToModifyFinishDate = AllowToModifyFinishDate(entity, actor);
            entity.AllowToCreateSubTasks = AllowToCreateSubTasks(entity, actor);
            return entity;
        }

        /// <summary>
        /// Each check receives the item's user lists and the request user, and returns whether the
        /// action is granted.
        /// </summary>
        public abstract bool AllowToView(IPmUsersEntity entity, RequestUser actor);

        public abstract bool AllowToModify(IPmUsersEntity entity, RequestUser actor);

        public abstract bool AllowToChangeStatus(IPmUsersEntity entity, RequestUser actor);

        public abstract bool AllowToModifyManager(IPmUsersEntity entity, RequestUser actor);

        public abstract bool AllowToModifyAssignee(IPmUsersEntity entity, RequestUser actor);

        public abstract bool AllowToModifySupervisor(IPmUsersEntity entity, RequestUser actor);

        public abstract bool AllowToModifyCoordinator(IPmUsersEntity entity, RequestUser actor);

        public abstract bool AllowToModifyFromDate(IPmUsersEntity entity, RequestUser actor);

        public abstract bool AllowToModifyToDate(IPmUsersEntity entity, RequestUser actor);

        public abstract bool AllowToModifyFinishDate(IPmUsersEntity entity, RequestUser actor);

        public abstract bool AllowToCreateSubTasks(IPmUsersEntity entity, RequestUser actor);

        /// <summary>
        /// Returns the query it was given. For a user without supervisor rights, the query is first
        /// tagged with their id and roles, which can then filter results.
        /// </summary>
        public virtual T BuildQueryModel<T>(T q, RequestUser actor)
        {
            // Only PmBaseQueryModel instances carry actor fields. Any other type passes through
            // unchanged.
            var query = q as PmBaseQueryModel;
            if (query == null)
            {
                return q;
            }
            // Supervisors and super users get the query untouched, so no actor restriction is
            // attached.
            if (IsPmSupervisor(actor) || actor.IsSuperUser)
            {
                return q;
            }
            // query and q are the same object, so these assignments show up in the returned value.
            query.ActorUser = actor.UserId;
            // A fresh list replaces any earlier ActorInfo. It stays empty, not null, when the user
            // has no roles.
            query.ActorInfo = new List<string>();
            if(actor.ListRoles != null && actor.ListRoles.Any())
            {
                query.ActorInfo.AddRange(actor.ListRoles);
            }
            return q;
        }

        /// <summary>
        /// True for super users, or for users holding either of the two rights below. IsPmAdmin
        /// checks one of those same rights, so every user who passes IsPmAdmin also passes this
        /// test.
        /// </summary>
        protected bool IsPmSupervisor(RequestUser actor)
        {
            if (actor.IsSuperUser)
            {
                return true;
            }
            // Rights are stored as strings, so each integer constant is formatted in hexadecimal
            // before it is looked up in ListRights.
            if (actor.ListRights.Contains(190609.ToString("X")) || actor.ListRights.Contains(190617.ToString("X")))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Narrower than IsPmSupervisor: it accepts only super users and the single right checked
        /// below.
        /// </summary>
        protected bool IsPmAdmin(RequestUser actor)
        {
            if (actor.IsSuperUser)
            {
                return true;
            }
            if (actor.ListRights.Contains(190617.ToString("X")))
            {
                return true;
            }
            return false;
        }
    }


    /// <summary>
    /// Implements every check by matching the user's id, or any of their role names, against the
    /// item's Owner, Management, Assignee, Supervisor, Coordinator and Viewer lists. Which lists
    /// count depends on the permission.
    /// </summary>
    public class AllowAssigneeModifyPermissionValidator : BasePermissionValidator, IPermissionValidator
    {

        /// <summary>
        /// The widest check. It starts from the supervisor test rather than the admin test, and all
        /// six lists grant access.
        /// </summary>
        public override bool AllowToView(IPmUsersEntity entity, RequestUser actor)
        {
            if (IsPmSupervisor(actor))
            {
                return true;
            }
            // Lists are compared as strings, so ids must be stored in UserId's string form. A null
            // ListRoles becomes an empty list, so every Intersect clause simply yields nothing.
            var id = actor.UserId.ToString();
            List<string> roles = actor.ListRoles ?? new List<string>();
            // The ?.Count > 0 guard is false for both a null and an empty list, so that clause is
            // skipped before Contains or Intersect runs. Example: UserId 42, roles ["R1"],
            // ViewerObj ["R1"] gives true through the role clause.
            if ((entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(id))
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(id))
                   || (entity.SupervisorObj?.Count > 0 && entity.SupervisorObj.Contains(id))
                   || (entity.CoordinatorObj?.Count > 0 && entity.CoordinatorObj.Contains(id))
                   || (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(id))
                   || (entity.ViewerObj?.Count > 0 && entity.ViewerObj.Contains(id))
                   || (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(roles).Any())
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(roles).Any())
                   || (entity.SupervisorObj?.Count > 0 && entity.SupervisorObj.Intersect(roles).Any())
                   || (entity.CoordinatorObj?.Count > 0 && entity.CoordinatorObj.Intersect(roles).Any())
                   || (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Intersect(roles).Any())
                   || (entity.ViewerObj?.Count > 0 && entity.ViewerObj.Intersect(roles).Any()))

            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only Owner, Management and Assignee grant editing. Being only a supervisor, coordinator
        /// or viewer on the item is not enough.
        /// </summary>
        public override bool AllowToModify(IPmUsersEntity entity, RequestUser actor)
        {
            
            // Needs the admin right. The other supervisor right alone does not grant editing.
            if(IsPmAdmin(actor))
            {
                return true;
            }

            var id = actor.UserId.ToString();
            List<string> roles = actor.ListRoles ?? new List<string>();
            // Example: UserId 42 and AssigneeObj ["42"] gives true here, while
            // AllowToModifyManager returns false for the same user.
            if ((entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(id))
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(id))
                   || (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(id))
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(roles).Any())
                   || (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Intersect(roles).Any())
                   || (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(roles).Any())
                   )

            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Grants status changes to the same lists as AllowToModify: Owner, Management and
        /// Assignee, by id or by role.
        /// </summary>
        public override bool AllowToChangeStatus(IPmUsersEntity entity, RequestUser actor)
        {
            if(IsPmAdmin(actor))
            {
                return true;
            }
            
            var id = actor.UserId.ToString();
            List<string> roles = actor.ListRoles ?? new List<string>();
            if ((entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(id))
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(id))
                   || (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(id))
                   || (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(roles).Any())
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(roles).Any())
                   || (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Intersect(roles).Any())
                   )

            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Restricted to Owner and Management. Assignees cannot change who manages the item.
        /// </summary>
        public override bool AllowToModifyManager(IPmUsersEntity entity, RequestUser actor)
        {
            if (IsPmAdmin(actor))
            {
                return true;
            }
            var id = actor.UserId.ToString();
            List<string> roles = actor.ListRoles ?? new List<string>();
            // Four clauses: the id or a role in OwnerObj, or the id or a role in ManagementObj.
            if ((entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(id))
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(id))
                   || (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(roles).Any())
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(roles).Any())
                   )

            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Owner, Assignee and Management members may change the assignees, so an assignee can
        /// reassign the item.
        /// </summary>
        public override bool AllowToModifyAssignee(IPmUsersEntity entity, RequestUser actor)
        {
            if (IsPmAdmin(actor))
            {
                return true;
            }
            var id = actor.UserId.ToString();
            List<string> roles = actor.ListRoles ?? new List<string>();
            if ((entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(id))
                   || (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(id))
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(id))
                   || (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(roles).Any())
                   || (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Intersect(roles).Any())
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(roles).Any())
                   )

            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Uses the same three lists as AllowToModifyAssignee. The item's SupervisorObj itself
        /// grants nothing here.
        /// </summary>
        public override bool AllowToModifySupervisor(IPmUsersEntity entity, RequestUser actor)
        {
            if (IsPmAdmin(actor))
            {
                return true;
            }
            var id = actor.UserId.ToString();
            List<string> roles = actor.ListRoles ?? new List<string>();
            if ((entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(id))
                   || (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(id))
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(id))
                   || (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(roles).Any())
                   || (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Intersect(roles).Any())
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(roles).Any())
                   )

            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Uses the same three lists. Being in CoordinatorObj does not by itself allow changing the
        /// coordinators.
        /// </summary>
        public override bool AllowToModifyCoordinator(IPmUsersEntity entity, RequestUser actor)
        {
            if (IsPmAdmin(actor))
            {
                return true;
            }
            var id = actor.UserId.ToString();
            List<string> roles = actor.ListRoles ?? new List<string>();
            if ((entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(id))
                   || (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(id))
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(id))
                   || (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(roles).Any())
                   || (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Intersect(roles).Any())
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(roles).Any())
                   )

            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Only Owner and Management may move the start date. Compare AllowToModifyToDate, which
        /// also admits assignees.
        /// </summary>
        public override bool AllowToModifyFromDate(IPmUsersEntity entity, RequestUser actor)
        {
            if (IsPmAdmin(actor))
            {
                return true;
            }
            var id = actor.UserId.ToString();
            List<string> roles = actor.ListRoles ?? new List<string>();
            if ((entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(id))
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(id))
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(roles).Any())
                   || (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(roles).Any())
                   )

            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Assignees may change the end date even though they cannot change the start or finish
        /// dates.
        /// </summary>
        public override bool AllowToModifyToDate(IPmUsersEntity entity, RequestUser actor)
        {
            if (IsPmAdmin(actor))
            {
                return true;
            }
            var id = actor.UserId.ToString();
            List<string> roles = actor.ListRoles ?? new List<string>();
            if ((entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(id))
                   || (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(id))
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(id))
                   || (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(roles).Any())
                   || (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Intersect(roles).Any())
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(roles).Any())
                   )

            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Same rule as AllowToModifyFromDate: admin right, or the id or a role in OwnerObj or
        /// ManagementObj.
        /// </summary>
        public override bool AllowToModifyFinishDate(IPmUsersEntity entity, RequestUser actor)
        {
            if (IsPmAdmin(actor))
            {
                return true;
            }
            var id = actor.UserId.ToString();
            List<string> roles = actor.ListRoles ?? new List<string>();
            if ((entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(id))
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(id))
                   || (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(roles).Any())
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(roles).Any())
                   )

            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Anyone who may change the assignees may also create subtasks: Owner, Assignee and
        /// Management, by id or by role.
        /// </summary>
        public override bool AllowToCreateSubTasks(IPmUsersEntity entity, RequestUser actor)
        {
            if (IsPmAdmin(actor))
            {
                return true;
            }
            var id = actor.UserId.ToString();
            List<string> roles = actor.ListRoles ?? new List<string>();
            // With no roles and an id found in none of the three lists, every clause is false and
            // the method returns false.
            if ((entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(id))
                   || (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(id))
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(id))
                   || (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(roles).Any())
                   || (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Intersect(roles).Any())
                   || (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(roles).Any())
                   )
            {
                return true;
            }
            return false;
        }

    }
}

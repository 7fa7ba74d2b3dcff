/*
 * Decides, per action on an entity that carries user lists (owner, management, supervisor,
 * coordinator, assignee, viewer), whether the requesting actor may act. Each method first tries a
 * base-class shortcut, then looks for the actor's user id as a string in the lists allowed for
 * that action, then for any of the actor's role names in the same lists. Viewing accepts all six
 * lists. Date, general and manager edits accept owner and management only. Status, assignee,
 * supervisor, coordinator and subtask actions also accept assignees. The class keeps no state, so
 * the methods can be called in any order.
 */
using System.Linq;

namespace GALREVAN.ProjectManagement.Business
{
    public class ManagerIsGodPermissionValidator : BasePermissionValidator, IPermissionValidator
    {
        /// <summary>
        /// Grants viewing on the first match and returns false only when no list holds the actor's
        /// id or any of its roles.
        /// </summary>
        public override bool AllowToView(Entities.Interfaces.IPmUsersEntity entity, Framework.Business.RequestUser actor)
        {
            // This method uses the IsPmSupervisor shortcut. All the other methods use IsPmAdmin
            // instead.
            if (IsPmSupervisor(actor)) return true;

            // List entries are strings, so the id is compared as its ToString form. For example,
            // UserId 42 only matches an entry "42".
            var actorId = actor.UserId.ToString();
            // A null role list becomes empty, because Intersect throws on a null argument. With no
            // roles, only the id checks can grant.
            var listRoles = actor.ListRoles ?? new List<string>();

            // `?.Count > 0` is false when the list is null, because a null Count compares as
            // false. The Contains call is therefore reached only for non-null, non-empty lists.
            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(actorId)) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(actorId)) return true;
            if (entity.SupervisorObj?.Count > 0 && entity.SupervisorObj.Contains(actorId)) return true;
            if (entity.CoordinatorObj?.Count > 0 && entity.CoordinatorObj.Contains(actorId)) return true;
            if (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(actorId)) return true;
            if (entity.ViewerObj?.Count > 0 && entity.ViewerObj.Contains(actorId)) return true;
            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(listRoles).Any()) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(listRoles).Any()) return true;
            if (entity.SupervisorObj?.Count > 0 && entity.SupervisorObj.Intersect(listRoles).Any()) return true;
            if (entity.CoordinatorObj?.Count > 0 && entity.CoordinatorObj.Intersect(listRoles).Any()) return true;
            if (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Intersect(listRoles).Any()) return true;
            if (entity.ViewerObj?.Count > 0 && entity.ViewerObj.Intersect(listRoles).Any()) return true;

            return false;
        }

        /// <summary>
        /// General modification is limited to owners and managers, by id or role. Supervisors,
        /// coordinators, assignees and viewers fall through to false.
        /// </summary>
        public override bool AllowToModify(Entities.Interfaces.IPmUsersEntity entity, Framework.Business.RequestUser actor)
        {
            // Anyone passing the view shortcut but not IsPmAdmin still needs list membership here.
            if (IsPmAdmin(actor)) return true;

            var actorId = actor.UserId.ToString();
            var listRoles = actor.ListRoles ?? new List<string>();

            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(actorId)) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(actorId)) return true;
            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(listRoles).Any()) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(listRoles).Any()) return true;


            return false;
        }
        public override bool AllowToChangeStatus(Entities.Interfaces.IPmUsersEntity entity, Framework.Business.RequestUser actor)
        {
            if (IsPmAdmin(actor)) return true;
            // The constant is formatted as uppercase hexadecimal with no prefix, so a right in
            // ListRights must be stored in exactly that text form to match. Holding this right
            // grants the status change whatever the entity's lists say.
            if (actor.ListRights.Contains(190617.ToString("X"))) return true;

            var actorId = actor.UserId.ToString();
            var listRoles = actor.ListRoles ?? new List<string>();

            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(actorId)) return true;
            // Unlike general modification, assignees may change status.
            if (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(actorId)) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(actorId)) return true;
            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(listRoles).Any()) return true;
            if (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Intersect(listRoles).Any()) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(listRoles).Any()) return true;

            return false;
        }

        /// <summary>
        /// Changing the manager uses the same owner and management rule as general modification.
        /// </summary>
        public override bool AllowToModifyManager(Entities.Interfaces.IPmUsersEntity entity, Framework.Business.RequestUser actor)
        {
            if (IsPmAdmin(actor)) return true;

            var actorId = actor.UserId.ToString();
            var listRoles = actor.ListRoles ?? new List<string>();

            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(actorId)) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(actorId)) return true;
            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(listRoles).Any()) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(listRoles).Any()) return true;

            return false;
        }
        /// <summary>
        /// Assignees may reassign, together with owners and managers.
        /// </summary>
        public override bool AllowToModifyAssignee(Entities.Interfaces.IPmUsersEntity entity, Framework.Business.RequestUser actor)
        {
            if (IsPmAdmin(actor)) return true;

            var actorId = actor.UserId.ToString();
            var listRoles = actor.ListRoles ?? new List<string>();

            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(actorId)) return true;
            if (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(actorId)) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(actorId)) return true;
            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(listRoles).Any()) return true;
            if (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Intersect(listRoles).Any()) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(listRoles).Any()) return true;

            return false;
        }
        /// <summary>
        /// Supervisor changes follow the assignee-inclusive rule, even though the supervisor list
        /// itself grants nothing here.
        /// </summary>
        public override bool AllowToModifySupervisor(Entities.Interfaces.IPmUsersEntity entity, Framework.Business.RequestUser actor)
        {
            if (IsPmAdmin(actor)) return true;

            var actorId = actor.UserId.ToString();
            var listRoles = actor.ListRoles ?? new List<string>();

            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(actorId)) return true;
            if (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(actorId)) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(actorId)) return true;
            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(listRoles).Any()) return true;
            if (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Intersect(listRoles).Any()) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(listRoles).Any()) return true;

            return false;
        }
        /// <summary>
        /// Coordinator changes follow the same owner, assignee and management rule. The coordinator
        /// list itself grants nothing.
        /// </summary>
        public override bool AllowToModifyCoordinator(Entities.Interfaces.IPmUsersEntity entity, Framework.Business.RequestUser actor)
        {
            if (IsPmAdmin(actor)) return true;

            var actorId = actor.UserId.ToString();
            var listRoles = actor.ListRoles ?? new List<string>();

            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(actorId)) return true;
            if (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(actorId)) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(actorId)) return true;
            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(listRoles).Any()) return true;
            if (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Intersect(listRoles).Any()) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(listRoles).Any()) return true;

            return false;
        }
        /// <summary>
        /// The start date is editable by owners and managers only.
        /// </summary>
        public override bool AllowToModifyFromDate(Entities.Interfaces.IPmUsersEntity entity, Framework.Business.RequestUser actor)
        {
            if (IsPmAdmin(actor)) return true;

            var actorId = actor.UserId.ToString();
            var listRoles = actor.ListRoles ?? new List<string>();

            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(actorId)) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(actorId)) return true;
            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(listRoles).Any()) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(listRoles).Any()) return true;

            return false;
        }

        /// <summary>
        /// The end date follows the same owner and management rule as the start date.
        /// </summary>
        public override bool AllowToModifyToDate(Entities.Interfaces.IPmUsersEntity entity, Framework.Business.RequestUser actor)
        {
            if (IsPmAdmin(actor)) return true;

            var actorId = actor.UserId.ToString();
            var listRoles = actor.ListRoles ?? new List<string>();

            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(actorId)) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(actorId)) return true;
            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(listRoles).Any()) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(listRoles).Any()) return true;

            return false;
        }

        /// <summary>
        /// The finish date also follows the owner and management rule.
        /// </summary>
        public override bool AllowToModifyFinishDate(Entities.Interfaces.IPmUsersEntity entity, Framework.Business.RequestUser actor)
        {
            if (IsPmAdmin(actor)) return true;

            var actorId = actor.UserId.ToString();
            var listRoles = actor.ListRoles ?? new List<string>();

            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(actorId)) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(actorId)) return true;
            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(listRoles).Any()) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(listRoles).Any()) return true;

            return false;
        }
        /// <summary>
        /// Subtasks can be created by owners, assignees and managers, by id or by role.
        /// </summary>
        public override bool AllowToCreateSubTasks(Entities.Interfaces.IPmUsersEntity entity, Framework.Business.RequestUser actor)
        {
            if (IsPmAdmin(actor)) return true;

            var actorId = actor.UserId.ToString();
            var listRoles = actor.ListRoles ?? new List<string>();

            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Contains(actorId)) return true;
            if (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Contains(actorId)) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Contains(actorId)) return true;
            if (entity.OwnerObj?.Count > 0 && entity.OwnerObj.Intersect(listRoles).Any()) return true;
            if (entity.AssigneeObj?.Count > 0 && entity.AssigneeObj.Intersect(listRoles).Any()) return true;
            if (entity.ManagementObj?.Count > 0 && entity.ManagementObj.Intersect(listRoles).Any()) return true;

            return false;
        }
    }
}

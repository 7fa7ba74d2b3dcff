/*
 * Builds access lists from the user and role ids named in an entity's parts. BuildAcl joins the
 * given parts with each ancestor's parts and stored ACL, and returns them without duplicates.
 * Users flattens the six lists, so view models can be passed to it as well as entities.
 */
using GALREVAN.ProjectManagement.Entities.Interfaces;

namespace GALREVAN.ProjectManagement.Entities
{
    /// <summary>Builds an entity's ACL: the users and roles of its own parts, and those of its ancestors.</summary>
    public static class AclObjectBuilder
    {
        public static List<string> BuildAcl(PmBaseEntity entity, IPmUsersEntity users, IEnumerable<PmBaseEntity> parentEntities)
        {
            var acl = Users(users).ToList();
            // A null ancestor list counts as none, and an ancestor with the entity's own Id is
            // skipped. For example, parents P1 and the entity itself add only P1's users and ACL.
            foreach (var parent in parentEntities?.Where(x => x.Id != entity.Id) ?? Enumerable.Empty<PmBaseEntity>())
            {
                acl.AddRange(Users(parent));
                acl.AddRange(parent.ACLObject ?? new List<string>());
            }
            // Duplicates are dropped in first-seen order, so ids from the own parts come first.
            return acl.Distinct().ToList();
        }

        public static IEnumerable<string> Users(IPmUsersEntity entity)
        {
            // Parts are read in the order Owner, Management, Supervisor, Coordinator, Assignee,
            // Viewer, and a null part is skipped.
            return new[] { entity.OwnerObj, entity.ManagementObj, entity.SupervisorObj, entity.CoordinatorObj, entity.AssigneeObj, entity.ViewerObj }
                .Where(x => x != null)
                .SelectMany(x => x);
        }
    }
}

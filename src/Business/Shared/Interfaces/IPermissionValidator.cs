namespace GALREVAN.ProjectManagement.Business
{
    using GALREVAN.Framework.Business;
    using GALREVAN.ProjectManagement.Entities.Interfaces;
    using GALREVAN.ProjectManagement.Models;

    /// <summary>
    /// Xác nhận quyền kiểm soát dữ liệu của người dùng
    /// </summary>
    public interface IPermissionValidator
    {
        /// <summary>
        /// Xây dựng tham số truy vấn dựa trên quyền hạn của người dùng. Với những dòng dữ liệu
        ///     không thể truy xuất, chỉ có một số thuộc tính hiển thị.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="q">Tham số truy vấn</param>
        /// <param name="actor">Người dùng</param>
        /// <returns>Tham số truy vấn được bổ sung theo quyền của người dùng</returns>
        T BuildQueryModel<T>(T q, RequestUser actor);

        /// <summary>
        /// Gán quyền kiểm soát dữ liệu cho người dùng.
        /// Với những dòng dữ liệu không thể truy xuất, chỉ có một số thuộc tính hiển thị.
        /// </summary>
        /// <param name="entity">Dữ liệu</param>
        /// <param name="actor">Người dùng</param>
        /// <returns></returns>
        PmBaseViewModel SetModelPermission(PmBaseViewModel entity, RequestUser actor);

        /// <summary>
        /// Coarse checks for modifying, changing status and viewing any entity that implements
        /// IPmUsersEntity.
        /// </summary>
        bool AllowToModify(IPmUsersEntity entity, RequestUser actor);
        bool AllowToChangeStatus(IPmUsersEntity entity, RequestUser actor);
        bool AllowToView(IPmUsersEntity entity, RequestUser actor);

        /// <summary>
        /// Separate checks per field or action, so a user may be allowed to change one part of an
        /// entity and not another.
        /// </summary>
        bool AllowToModifyManager(IPmUsersEntity entity, RequestUser actor);
        bool AllowToModifyCoordinator(IPmUsersEntity entity, RequestUser actor);
        bool AllowToModifyFromDate(IPmUsersEntity entity, RequestUser actor);
        bool AllowToModifyToDate(IPmUsersEntity entity, RequestUser actor);
        bool AllowToModifyFinishDate(IPmUsersEntity entity, RequestUser actor);
        bool AllowToCreateSubTasks(IPmUsersEntity entity, RequestUser actor);
    }
}

/*
 * Registers the AutoMapper maps between project, task and template entities and their models.
 * Projects map one way per pair, while PmTask maps both ways with its base, view and request
 * models. MemberList.None turns off unmapped-member checks, so configuration validation flags no
 * missing fields.
 */
namespace GALREVAN.ProjectManagement.Business.MapperProfiles
{
    using AutoMapper;
    using GALREVAN.Framework.DB;
    using GALREVAN.ProjectManagement.Entities;
    using GALREVAN.ProjectManagement.Models;

    public class PmAutoMapperProfile : Profile
    {
        public PmAutoMapperProfile()
        {
            CreateMap<ProjectRequestModel, PmProject>(MemberList.None);
            CreateMap<PmProject, ProjectViewModel>(MemberList.None);

            CreateMap<TaskBaseModel, PmTask>(MemberList.None);
            CreateMap<TaskViewModel, PmTask>(MemberList.None);
            CreateMap<TaskRequestModel, PmTask>(MemberList.None);
            CreateMap<PmTask, TaskBaseModel>(MemberList.None);
            CreateMap<PmTask, TaskViewModel>(MemberList.None);
            CreateMap<PmTask, TaskRequestModel>(MemberList.None);

            CreateMap<PmTask, TemplateTaskModel>(MemberList.None);

            // Template content changes name across the maps: TasksObj becomes TemplateContentObj
            // here, and the request map below does the reverse.
            CreateMap<ProjectTemplate, TemplateViewModel>(MemberList.None).ForMember(dest => dest.TemplateContentObj, expression => expression.MapFrom(src => src.TasksObj));
            CreateMap<TemplateTaskModel, PmTask>(MemberList.None);
            CreateMap<TemplateResquestModel, ProjectTemplate>(MemberList.None).ForMember(dest => dest.TasksObj, expression => expression.MapFrom(src => src.TemplateContentObj));
        }
    }
}

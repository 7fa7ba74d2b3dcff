/*
 * Registers no mappings, because its empty constructor adds nothing to an AutoMapper
 * configuration.
 */
namespace GALREVAN.ProjectManagement.Business.MapperProfiles
{
    using AutoMapper;
    using GALREVAN.ProjectManagement.Entities;
    using GALREVAN.ProjectManagement.Models;

    public class MetadataAutoMapperProfile : Profile
    {
        public MetadataAutoMapperProfile()
        {
        }
    }
}

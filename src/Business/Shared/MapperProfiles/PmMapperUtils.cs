/*
 * Builds the AutoMapper setup for project-management types from PmAutoMapperProfile, and adds an
 * Ignore extension for map chains. PmTaskMapper builds a fresh configuration on each call.
 */
using System;
using System.Linq.Expressions;
using AutoMapper;

namespace GALREVAN.ProjectManagement.Business
{
    public static class PmMapperUtils
    {
        public static MapperConfiguration PmTaskMapperConfigration()
        {
            var config = new MapperConfiguration(cfg =>
            {
                // Null source collections and null values map to null instead of being replaced
                // with empty or default objects.
                cfg.AllowNullCollections = true;
                cfg.AllowNullDestinationValues = true;
                cfg.AddProfile<GALREVAN.ProjectManagement.Business.MapperProfiles.PmAutoMapperProfile>();
            });
            return config;
        }

        public static IMapper PmTaskMapper()
        {
            var config = PmTaskMapperConfigration();
            return config.CreateMapper();
        }

        public static IMappingExpression<TSource, TDestination> Ignore<TSource, TDestination>(this IMappingExpression<TSource, TDestination> map, Expression<Func<TDestination, object>> selector)
        {
            map.ForMember(selector, config => config.Ignore());
            return map;
        }
    }
}

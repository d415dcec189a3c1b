/*
 * Configures AutoMapper maps in both directions between the database entities and the API models
 * for groups, users and scenarios.
 */
using System.Linq;
using AutoMapper;
using Database.Model;

namespace API.Helpers
{
    /// <summary>
    /// Maps between the database entities and the API models
    /// </summary>
    public class MappingProfile : Profile
    {
        public MappingProfile()
        {
            // Memberships are ignored when mapping into the entity, so the caller has to attach
            // users and extenders itself.
            CreateMap<Models.Groups.Group, Group>()
                .ForMember(x => x.Users, o => o.Ignore())
                .ForMember(x => x.Extenders, o => o.Ignore());
            // Flattens the loaded memberships to id lists, casting the user ids from ulong to
            // long.
            CreateMap<Group, Models.Groups.Group>()
                .ForMember(x => x.UserIDs, o => o.MapFrom(g => g.Users.Select(u => (long)u.Id)))
                .ForMember(x => x.ExtenderIDs, o => o.MapFrom(g => g.Extenders.Select(e => e.Id)));
            CreateMap<Models.Users.User, User>().ForMember(x => x.Groups, o => o.Ignore());
            CreateMap<User, Models.Users.User>().ForMember(x => x.Password, o => o.Ignore());
            CreateMap<Scenario, Models.JsonScenario>().ReverseMap();
        }
    }
}

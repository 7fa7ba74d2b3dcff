/*
 * Picks the permission validator for an application. It reads a per-application setting and
 * matches it against the validators it is given. It falls back to ManagerIsGodPermissionValidator
 * when the setting is blank or nothing matches.
 */
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.ProjectManagement.Business
{
    public class PermissionValidatorResolver : IPermissionValidatorResolver
    {
        private const string PermissionValidatorSettingKey = "PermissionValidator";

        private readonly IConfiguration _configuration;
        private readonly IEnumerable<IPermissionValidator> _permissionValidators;

        public PermissionValidatorResolver(IConfiguration configuration, IEnumerable<IPermissionValidator> permissionValidators)
        {
            _configuration = configuration;
            _permissionValidators = permissionValidators;
        }

        public virtual async Task<IPermissionValidator> GetPermissionValidator(string applicationId)
        {
            // The setting is looked up under the application id with the key
            // "PermissionValidator".
            var validatorName = _configuration.GetSetting<string>(applicationId, PermissionValidatorSettingKey);

            // A null, empty or whitespace setting selects the default validator by its class name.
            if (string.IsNullOrWhiteSpace(validatorName)) validatorName = nameof(ManagerIsGodPermissionValidator);

            return GetPermissionValidatorByName(validatorName);
        }

        protected virtual IPermissionValidator GetPermissionValidatorByName(string validatorName)
        {
            // Uses an ordinal, case-sensitive substring match on the type name, and the first
            // match in enumeration order wins. For example, "Manager" matches
            // ManagerIsGodPermissionValidator.
            var permissionValidator = _permissionValidators.FirstOrDefault(x => x.GetType().Name.Contains(validatorName));
            if (permissionValidator != null) return permissionValidator;

            // The fallback is a fresh instance, not one taken from the injected collection.
            return new ManagerIsGodPermissionValidator();
        }
    }
}

namespace Licensing.Features{using System.Collections.Generic;using Reflection;using Diagnostics;internal interface ILicenseFeatures:ITypeProvider{IEnumerable<LicenseItem>GetFeatures();}}

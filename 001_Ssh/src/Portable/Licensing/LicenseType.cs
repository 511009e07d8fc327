namespace Portable.Licensing{using System;internal enum LicenseType{Trial=1,Standard=2,}}

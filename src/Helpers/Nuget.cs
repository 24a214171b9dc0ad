using System;
using System.Collections.Generic;
using NuGet.Configuration;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NuGet.Common;

namespace torvodex.Helpers
{
    public static class Nuget
    {
        /// <summary>
        /// Obtiene una lista de versiones disponibles para un paquete de NuGet a partir de un repositorio local.
        /// </summary>
        /// <param name="packageId">El identificador del paquete de NuGet.</param>
        /// <returns>Una lista de cadenas que representan las versiones del paquete en orden descendente. Si ocurre una excepción, se devuelve una lista vacía.</returns>
        public static async Task<List<string>> GetVersions(string repositoryPath, string packageId)
        {
            // Versions come back newest first by semantic comparison, so 1.10.0 sorts above 1.9.0.
            // Prereleases are included and normalized like "2.0.0-beta".
            try
            {
                // Crear la fuente NuGet
                var packageSource = new PackageSource(repositoryPath);
                // repositoryPath may be a local folder or a feed URL; GetCoreV3 builds providers
                // for both.
                var repository = Repository.Factory.GetCoreV3(packageSource);
                var findPackageResource = await repository.GetResourceAsync<FindPackageByIdResource>();

                // Crear un cache context para evitar problemas al acceder a los paquetes
                using var sourceCacheContext = new SourceCacheContext { NoCache = true };

                // Obtener todas las versiones
                var versions = await findPackageResource.GetAllVersionsAsync(
                    packageId,
                    sourceCacheContext,
                    NullLogger.Instance,
                    CancellationToken.None);

                // Ordenar por la versión semántica y convertir a formato [1].[2].[3]
                return versions
                    .OrderByDescending(v => v) // Ordenar por versión en orden descendente
                    .Select(v => v.ToNormalizedString()) // Convertir a formato MAJOR.MINOR.PATCH
                    .ToList();
            }
            catch (Exception)
            {
                // Any failure, such as an unreachable source, gives an empty list. That is the
                // same result as a package with no versions.
                return new List<string>();
            }
        }
    }
}

/*
 * Makes sure an Event Viewer custom view exists that filters one channel by one provider, by
 * writing a view XML file into the Views folder under ProgramData or, failing that, under the
 * user's local AppData. A view counts as present when any XML file already in the folder names it
 * in its first QueryNode, so repeated calls create nothing new. Errors do not escape: each folder
 * attempt returns false instead of throwing, and non-Windows systems get false at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace torvodex.Helpers
{
    public static class EventViewerCustomView
    {
        /// <summary>
        /// Crea/asegura una Vista Personalizada del Visor de Eventos.
        /// Devuelve true si pudo (porque ya existía o lo creó).
        /// </summary>
        public static bool EnsureCustomView(
            string viewName,
            string description,
            string channel,          // Ej: Application | System | Security
            string providerName,     // Ej: MyApp
            bool preferMachineWide = true)
        {
            // On Windows the machine-wide folder is always tried first, and the user folder only
            // when that attempt returns false, for example without write access to ProgramData.
            if (!OperatingSystem.IsWindows())
                return false;

            // 1) Intentar machine-wide (ProgramData)
            if (TryEnsureInFolder(GetViewsFolder(machineWide: true), viewName, description, channel, providerName))
                return true;

            // 2) Fallback a AppData del usuario
            return TryEnsureInFolder(GetViewsFolder(machineWide: false), viewName, description, channel, providerName);
        }

        private static bool TryEnsureInFolder(string folder, string viewName, string description, string channel, string providerName)
        {
            try
            {
                Directory.CreateDirectory(folder);

                // A view of the same name in any file ends the call with true and leaves that file
                // untouched.
                if (CustomViewExistsInFolder(folder, viewName))
                    return true;

                // The file name comes from the view name, e.g. Obrivia Core Installer.xml; an
                // existing file of that name is overwritten.
                var fileName = $"{SanitizeFileName(viewName)}.xml";
                var fullPath = Path.Combine(folder, fileName);

                var xml = BuildViewXml(viewName, description, channel, providerName);
                // Written as UTF-8 with a byte order mark, matching the encoding declared in the
                // XML header.
                File.WriteAllText(fullPath, xml, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

                return true;
            }
            catch
            {
                return false; // Si no hay permisos u otro error, probamos con la siguiente ruta
            }
        }

        private static bool CustomViewExistsInFolder(string folder, string viewName)
        {
            if (!Directory.Exists(folder))
                return false;

            foreach (var path in Directory.EnumerateFiles(folder, "*.xml"))
            {
                try
                {
                    // Only the first QueryNode of each file is compared; files that fail to load
                    // are skipped by the catch below.
                    var doc = XDocument.Load(path);

                    // Buscamos algo tipo: <QueryNode Name="ViewName">
                    var queryNode = doc
                        .Descendants("QueryNode")
                        .FirstOrDefault();

                    if (queryNode == null) continue;

                    // En versiones, a veces el nombre está como atributo o elemento.
                    var nameAttr = queryNode.Attribute("Name")?.Value;
                    var nameElem = queryNode.Element("Name")?.Value;

                    // The attribute wins over the element; names compare case-insensitively, so
                    // Installer and INSTALLER count as the same view.
                    var name = nameAttr ?? nameElem;
                    if (!string.IsNullOrWhiteSpace(name) && string.Equals(name, viewName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch
                {
                    // Ignoramos XMLs rotos/ileíles
                }
            }

            return false;
        }

        private static string BuildViewXml(string viewName, string description, string channel, string providerName)
        {
            string esc(string s)
            {
                // SecurityElement.Escape returns null for null input, so the fallback keeps null,
                // which the interpolation then renders as empty text.
                return SecurityElement.Escape(s) ?? s;
            }

            return $@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>
            <ViewerConfig>
              <QueryConfig>
                <QueryParams>
                  <Simple>
                    <Channel>{esc(channel)}</Channel>
                    <RelativeTimeInfo>0</RelativeTimeInfo>
                    <Source>{esc(providerName)}</Source>
                    <BySource>True</BySource>
                  </Simple>
                </QueryParams>
                <QueryNode>
                  <Name>{esc(viewName)}</Name>
                  <QueryList>
                    <Query Id=""0"">
                      <Select Path=""{esc(channel)}"">*[System[Provider[@Name='{esc(providerName)}']]]</Select>
                    </Query>
                  </QueryList>
                </QueryNode>
              </QueryConfig>
            </ViewerConfig>";
        }

        private static string GetViewsFolder(bool machineWide)
        {
            var baseFolder = machineWide
                ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)      // ProgramData
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);      // AppData\Local

            // Yields, for example, ProgramData\Microsoft\Event Viewer\Views for the machine-wide
            // case.
            return Path.Combine(baseFolder, "Microsoft", "Event Viewer", "Views");
        }

        private static string SanitizeFileName(string name)
        {
            // Each character invalid in a file name becomes an underscore, e.g. A/B:C becomes
            // A_B_C on Windows.
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }
    }
}

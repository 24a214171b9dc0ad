// Stand-in simple de ICSharpCode.CodeConverter, el conversor de Visual Basic a C# (no servido por el
// registro de paquetes aquí, y ningún paquete servido convierte Visual Basic). No traduce: el código
// convertido es el original tras "// ", bajo una línea que avisa de que sigue siendo Visual Basic por
// convertir a mano, así el .cs que se escribe compila y una persona lo termina.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;

namespace ICSharpCode.CodeConverter
{
    public class CodeWithOptions
    {
        public CodeWithOptions(string text) => Text = text;

        public string Text { get; }
        public string FromLanguage { get; private set; }
        public string ToLanguage { get; private set; }

        public CodeWithOptions SetFromLanguage(string name)
        {
            FromLanguage = name;
            return this;
        }

        public CodeWithOptions SetToLanguage(string name)
        {
            ToLanguage = name;
            return this;
        }

        // Sin traducción real, las referencias no se usan.
        public CodeWithOptions WithTypeReferences(IEnumerable<MetadataReference> references) => this;
    }

    public class ConversionResult
    {
        public string ConvertedCode { get; init; }
    }

    public static class CodeConverter
    {
        public static Task<ConversionResult> ConvertAsync(CodeWithOptions code)
        {
            var lines = code.Text.Replace("\r\n", "\n").Split('\n').Select(l => "// " + l);
            var header = $"// Código {code.FromLanguage} sin convertir a {code.ToLanguage}: conviértelo a mano.";
            return Task.FromResult(new ConversionResult { ConvertedCode = header + "\n" + string.Join("\n", lines) + "\n" });
        }
    }
}

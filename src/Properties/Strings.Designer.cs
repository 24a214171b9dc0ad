namespace torvodex.Properties;


[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
public class Strings {
    
    private static global::System.Resources.ResourceManager resourceMan;
    
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal Strings() {
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Resources.ResourceManager ResourceManager {
        get {
            if (object.ReferenceEquals(resourceMan, null)) {
                global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("torvodex.Properties.Strings", typeof(Strings).Assembly);
                resourceMan = temp;
            }
            return resourceMan;
        }
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Globalization.CultureInfo Culture {
        get {
            return resourceCulture;
        }
        set {
            resourceCulture = value;
        }
    }
    
    /// <summary>
    ///   Busca una cadena traducida similar a Manual installation.
    /// </summary>
    public static string AdvancedDescrip {
        get {
            return ResourceManager.GetString("AdvancedDescrip", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Busca una cadena traducida similar a Manual Installation.
    /// </summary>
    public static string AdvancedInstallation {
        get {
            return ResourceManager.GetString("AdvancedInstallation", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Busca una cadena traducida similar a Begin installation.
    /// </summary>
    public static string BotonInstalarAplicacion {
        get {
            return ResourceManager.GetString("BotonInstalarAplicacion", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Busca una cadena traducida similar a Begin installation.
    /// </summary>
    public static string BotonInstalarSQL {
        get {
            return ResourceManager.GetString("BotonInstalarSQL", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Busca una cadena traducida similar a Install.
    /// </summary>
    public static string ButtonInstall {
        get {
            return ResourceManager.GetString("ButtonInstall", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Busca una cadena traducida similar a Installation using Docker.
    /// </summary>
    public static string DockerDescrip {
        get {
            return ResourceManager.GetString("DockerDescrip", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Busca una cadena traducida similar a Docker Installation.
    /// </summary>
    public static string DockerInstallation {
        get {
            return ResourceManager.GetString("DockerInstallation", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Busca una cadena traducida similar a Obrivia Installer.
    /// </summary>
    public static string ObriviaInstaller {
        get {
            return ResourceManager.GetString("ObriviaInstaller", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Busca una cadena traducida similar a IIS Installation
    ///Minimum configuration to use IIS (Internet Information Server) in Obrivia.
    ///.
    /// </summary>
    public static string IISDescrip {
        get {
            return ResourceManager.GetString("IISDescrip", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Busca una cadena traducida similar a IIS Installation.
    /// </summary>
    public static string IISInstallation {
        get {
            return ResourceManager.GetString("IISInstallation", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Busca una cadena traducida similar a Installing IIS...
    /// </summary>
    public static string InstalandoIIS {
        get {
            return ResourceManager.GetString("InstalandoIIS", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Busca una cadena traducida similar a Installing IIS Net-Hosting...
    ///(version 18.9).
    /// </summary>
    public static string InstalandoIISNetHosting {
        get {
            return ResourceManager.GetString("InstalandoIISNetHosting", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Busca una cadena traducida similar a Installing SQL components... (this process may take several minutes).
    /// </summary>
    public static string InstalandoSQL {
        get {
            return ResourceManager.GetString("InstalandoSQL", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Busca una cadena traducida similar a Next.
    /// </summary>
    public static string NextButtonText {
        get {
            return ResourceManager.GetString("NextButtonText", resourceCulture);
        }
    }
}

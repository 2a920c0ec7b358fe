using System.ComponentModel;

namespace RcmReprotectAgent
{
    /// <summary>
    /// Project installer
    /// </summary>
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectInstaller"/> class.
        /// </summary>
        public ProjectInstaller()
        {
            // Builds the installers that register the process as the RcmReprotectAgent service
            // running under LocalSystem with automatic start.
            InitializeComponent();
        }
    }
}

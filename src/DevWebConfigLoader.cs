/*
 * Reads the inspector endpoint from a DevWeb YAML config file and returns it as "address:port".
 */
using System.IO;
using System.Linq;
using YamlDotNet.RepresentationModel;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger
{
    public class DevWebConfigLoader
    {
        /// <summary>
        /// Get the jsinspector host from the config yaml file that autolab provides
        /// </summary>
        /// <param name="ymlfile">the path to the config yaml file</param>
        public static string GetHost(string ymlfile)
        {
            string inspectorHost = string.Empty;
            using (var reader = new StreamReader(ymlfile))
            {
                var yaml = new YamlStream();
                yaml.Load(reader);

                // Only the first YAML document is read, and its root must be a mapping for the
                // cast to succeed.
                var mapping = (YamlMappingNode)yaml.Documents[0].RootNode;
                YamlMappingNode jsinspector = (YamlMappingNode)mapping.Children[new YamlScalarNode("jsInspector")];
                if (jsinspector != null)
                {
                    YamlNode addressNode = jsinspector.Children[new YamlScalarNode("address")];
                    YamlNode portNode = jsinspector.Children[new YamlScalarNode("port")];
                    if (addressNode != null && portNode != null)
                    {
                        // The scalar nodes format as their values, so address localhost and port
                        // 8080 give "localhost:8080". If either node is null, the result stays
                        // empty.
                        inspectorHost = string.Format("{0}:{1}", addressNode, portNode);
                    }
                }
            }
            return inspectorHost;
        }

    }
}

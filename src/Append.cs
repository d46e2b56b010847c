/*
 * Batch scan run with isBatch false, selecting incremental append processing.
 */
namespace dradaria.agent.module.glfm
{
    public class Append : Batch 
    {
 
        public Append()
        {
            this.moduleName = "GLFMModule.dll";
            this.isBatch = false;
        }
    }
}

/*
 * Declares the model contract for registering a local RPR file.
 */
namespace norlania.suprhpc.modelSLAM
{
  public interface ISurphSLAMModel
  {
    bool RegisterRprFile(string local_file);
  }
}

namespace Telnefen.Package
{
    /// <summary>
    /// The kinds of resource the packers handle; PkgConstDefine maps each to its folder.
    /// </summary>
    public enum ResourceType
    {
        Animation,
        Config,
        Default,
        GameUI,
        FontAtlas,
        MapInfo,
        Prefab,
        Shader,
        Sound,
        Texture,
        TimeLine,
        VFX,
        Scene,
        DefaultScene,
        Cinematic,
        Video,
        SceneConfig,
        ProTo,
        VFXTexure,
    }

    /// <summary>
    /// Where the packaging service stands; the name is the prefix of the messages sent to clients.
    /// </summary>
    public enum PackageState
    {
        None,
        PackageRes,
        ResFinish,
        WaitingApk,
        Error,
        Message,
    }

    /// <summary>
    /// State of one packer that builds no bundle.
    /// </summary>
    public enum PackageStatus
    {
        None,
        Working,
        Finish,
    }
}

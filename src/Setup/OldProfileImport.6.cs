namespace EvlaRio.Setup {

    static partial class OldProfileImport {
    }
}

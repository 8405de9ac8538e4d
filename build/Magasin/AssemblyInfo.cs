// Version de la bibliothèque (LoadPack.ProductVersion) : le service de réplication l'annonce (ProductRevision), ses
// clients la comparent à la leur et n'emploient son côté web qu'à partir de la version 5 (RepStream.Open).
[assembly: System.Reflection.AssemblyVersion("5.0.0.0")]

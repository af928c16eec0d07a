/*
 * Defines metadata enumerations for link sites, work genres, performers, performer relationships
 * and release media; each ends in a Messaging_Unknown member, and none sets explicit values, so
 * members are numbered from zero in declaration order.
 */
using Eldelin.Msg;

namespace Eldelin.Msg.Metadata
{
    public enum UrlType
    {
        AllMusic,
        Bandcamp,
        BBCMusic,
        Deezer,
        Discogs,
        Facebook,
        Flickr,
        Google,
        Grooveshark,
        IMDb,
        Instagram,
        LastFm,
        Myspace,
        OfficialWebsite,
        Orkut,
        Qobuz,
        Songkick,
        SoundCloud,
        Tidal,
        Twitter,
        Vimeo,
        Wikipedia,
        YouTube,
        /// <summary>
        /// Implicitly 23, after YouTube at 22; inserting a member above shifts this and every later
        /// value.
        /// </summary>
        Messaging_Unknown,
    }

    public enum WorkMusicType
    {
        Pop,
        Classical,
        /// <summary>
        /// A member of its own, not a combination of Pop and Classical, since the enum is not a
        /// flags type.
        /// </summary>
        PopAndClassical,
        Messaging_Unknown,
    }

    public enum PerformerType
    {
        Individual,
        Group,
        Messaging_Unknown,
    }

    public enum PerformerRelationshipType
    {
        ArtistSimilarTo,
        ComposerSimiliarTo,
        SoundsSimilar,
        MemberOf,
        Founder,
        Influenced,
        Followed,
        CollaboratorWith,
        IsAssociatedWith,
        Conducted,
        StudiedWith,
        ArtistPerformedWorksBy,
        ArtistHasPerformedSongsBy,
        ArtistWorksPerformedBy,
        AlsoPerformedAs,
        RelativeOf,
        SiblingOf,
        ChildOf,
        ParentOf,
        GrandchildOf,
        GrandparentOf,
        MarriedTo,
        Messaging_Unknown,
    }

    public enum ReleaseMediaFormat
    {
        CD,
        DigitalDownload,
        DVD,
        SACD,
        BluRay,
        Cassette,
        Vinyl,
        Other,
        Messaging_Unknown,
    }


}

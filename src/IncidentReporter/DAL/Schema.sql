-- The PostgreSQL tables that the repositories read and write. Times are stored as UTC.
CREATE TABLE IF NOT EXISTS Users (
    Id serial PRIMARY KEY,
    DisplayName text NOT NULL,
    OrganisationId int NOT NULL
);

CREATE TABLE IF NOT EXISTS UserMultiplePhotos (
    Id serial PRIMARY KEY,
    UserId int NOT NULL REFERENCES Users (Id),
    UserImagePath text NOT NULL,
    CreatedBy int NOT NULL
);

CREATE TABLE IF NOT EXISTS UserFacemate (
    Id serial PRIMARY KEY,
    TelmevoUserId int NOT NULL UNIQUE REFERENCES Users (Id),
    FacemateUserId int NOT NULL,
    Status int NOT NULL,
    CreatedBy int NOT NULL,
    CreatedOn timestamptz NOT NULL,
    ModifiedBy int NOT NULL,
    ModifiedOn timestamptz NOT NULL
);

CREATE TABLE IF NOT EXISTS CourseBatches (
    Id serial PRIMARY KEY,
    OrganisationId int NOT NULL,
    GroupPhotoPath text,
    ModifiedBy int NOT NULL
);

CREATE TABLE IF NOT EXISTS BatchParticipants (
    Id serial PRIMARY KEY,
    BatchId int NOT NULL REFERENCES CourseBatches (Id),
    UserId int REFERENCES Users (Id),
    BatchStatus int NOT NULL,
    CreatedBy int NOT NULL
);

CREATE TABLE IF NOT EXISTS BatchFaceRecognition (
    Id serial PRIMARY KEY,
    BatchId int NOT NULL REFERENCES CourseBatches (Id),
    BatchParticipantId int REFERENCES BatchParticipants (Id),
    AnnotatedImagePath text,
    IsRecognized boolean NOT NULL,
    CreatedBy int NOT NULL,
    CreatedOn timestamptz NOT NULL
);

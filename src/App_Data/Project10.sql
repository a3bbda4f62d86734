-- Schema of the site's database, applied when the database file is new.
CREATE TABLE Presentation10 (PresentationID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Description TEXT, Tags TEXT, PresentationFile TEXT, FirstSlide INTEGER);
CREATE TABLE Slide10 (SlideID INTEGER PRIMARY KEY AUTOINCREMENT, PresentationID INTEGER, Name TEXT, UsedCount INTEGER, Upvotes INTEGER, Downvotes INTEGER, Tags TEXT);
CREATE TABLE SlideText10 (SlideID INTEGER PRIMARY KEY, Text TEXT, Keywords TEXT);
CREATE TABLE PresenterCategory10 (CategoryID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Active INTEGER, PresentationType10ID INTEGER);
CREATE TABLE PresentationCategory10 (PresentationID INTEGER, CategoryID INTEGER, PRIMARY KEY (PresentationID, CategoryID));
CREATE TABLE UserPresentation10 (UserPresentationID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT);
CREATE TABLE SlideUserPresentation10 (SlideUserPresentationID INTEGER PRIMARY KEY AUTOINCREMENT, SlideID INTEGER, UserPresentationID INTEGER, SortOrder INTEGER, Version INTEGER, OldID TEXT);

-- LMDB andmebaasi skeem: kliendid, filmid ja laenutused.
CREATE TABLE Klient (
    id INT NOT NULL PRIMARY KEY,
    eesnimi NVARCHAR(50) NOT NULL,
    perenimi NVARCHAR(50) NOT NULL,
    email NVARCHAR(100) NOT NULL
);

CREATE TABLE Film (
    film_id INT NOT NULL PRIMARY KEY,
    nimi NVARCHAR(100) NOT NULL,
    zanr NVARCHAR(50) NULL,
    aasta INT NOT NULL,
    olek NVARCHAR(20) NOT NULL DEFAULT 'saadaval'
);

CREATE TABLE Laenutus (
    laenutus_id INT NOT NULL PRIMARY KEY,
    klient_id INT NOT NULL,
    film_id INT NOT NULL,
    laenutatud DATETIME NOT NULL,
    tagastus DATETIME NOT NULL,
    tagastatud DATETIME NULL
);
